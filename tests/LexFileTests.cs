/*
 * The phrase file format rules that --apply, --status, --revert and --self-test rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace MyWinPref.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so each test gets its
    /// own temp folder.
    /// </summary>
    public class LexFileTests : IDisposable
    {
        /// <summary>
        /// The folder is not created here, which is why Dispose first checks that it exists.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mywinpref-lex-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void ReplaceAllRoundTripsAndWritesTheHeader()
        {
            // The new folder does not exist yet, so Write must create it. The second ReplaceAll
            // must drop the old record.
            string path = Path.Combine(_folder, "new", "user.lex");
            List<PhraseEntry> entries = new List<PhraseEntry>();
            entries.Add(new PhraseEntry("sj", 1, "%yyyy%-%MM%-%dd%"));
            entries.Add(new PhraseEntry("zg", 3, "中国"));
            LexFile.ReplaceAll(path, ConsoleTests.Phrases("old", "旧"));
            LexFile.ReplaceAll(path, entries);

            List<PhraseEntry> read = LexFile.ReadAll(path);
            Assert.Equal(2, read.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(entries[i].Pinyin, read[i].Pinyin);
                Assert.Equal(entries[i].Index, read[i].Index);
                Assert.Equal(entries[i].Text, read[i].Text);
            }
            byte[] data = File.ReadAllBytes(path);
            Assert.Equal("mschxudp", Encoding.ASCII.GetString(data, 0, 8));
            // The first record starts after the 0x40 header and one offset per record. For two
            // records that is 0x40 + 8 = 0x48, which equals 0x44 + 4.
            Assert.Equal(0x44 + 4 * (2 - 1), BitConverter.ToInt32(data, 0x14));
            Assert.Equal(data.Length, BitConverter.ToInt32(data, 0x18));
            Assert.Equal(2, BitConverter.ToInt32(data, 0x1C));
            Assert.True(LexFile.IsSupportedFile(path));
        }

        [Fact]
        public void UpsertReplacesSamePinyinIgnoringCaseAndKeepsOthersByteForByte()
        {
            string path = Path.Combine(_folder, "user.lex");
            List<PhraseEntry> first = ConsoleTests.Phrases("abc", "甲");
            first.Add(new PhraseEntry("SJ", 1, "旧"));
            // Upsert on a missing file replaces nothing. SJ is written in upper case so that the
            // next call tests case-insensitive matching.
            Assert.Equal(0, LexFile.Upsert(path, first));
            byte[] before = File.ReadAllBytes(path);

            // Kept records are written first, so the new sj record is read back at index 1.
            Assert.Equal(1, LexFile.Upsert(path, ConsoleTests.Phrases("sj", "新")));
            List<PhraseEntry> read = LexFile.ReadAll(path);
            Assert.Equal(new string[] { "abc", "sj" }, ConsoleTests.Pinyins(read));
            Assert.Equal("新", read[1].Text);
            // The kept record still carries the stamp that it was written with.
            byte[] after = File.ReadAllBytes(path);
            int firstRecord = BitConverter.ToInt32(before, 0x14);
            // Offset 0x44 holds the second table entry. Offsets count from the first record, so
            // this value is the length of the abc record.
            int keptLength = BitConverter.ToInt32(before, 0x44);
            byte[] kept = new byte[keptLength];
            Array.Copy(before, firstRecord, kept, 0, keptLength);
            byte[] keptAfter = new byte[keptLength];
            // The kept abc record comes first again in the new file, so the same bytes must appear
            // at its new first-record offset.
            Array.Copy(after, BitConverter.ToInt32(after, 0x14), keptAfter, 0, keptLength);
            Assert.Equal(kept, keptAfter);
        }

        [Fact]
        public void OtherFormatsAreRefusedAndLeftUnchangedAndMissingFileIsEmpty()
        {
            string missing = Path.Combine(_folder, "missing.lex");
            // A missing file reads as an empty list, yet it is not reported as supported.
            Assert.Empty(LexFile.ReadAll(missing));
            Assert.False(LexFile.IsSupportedFile(missing));

            string bad = Path.Combine(_folder, "bad.lex");
            // The constructor never creates the folder, so this test makes it before writing the
            // bad file.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(bad, "not-a-mschxudp-file");
            Assert.False(LexFile.IsSupportedFile(bad));
            Assert.Throws<InvalidDataException>(delegate { LexFile.ReadAll(bad); });
            Assert.Throws<InvalidDataException>(delegate { LexFile.Upsert(bad, ConsoleTests.Phrases("sj", "新")); });
            Assert.Throws<InvalidDataException>(delegate { LexFile.ReplaceAll(bad, ConsoleTests.Phrases("sj", "新")); });
            // All three calls throw in ReadRecords before Write runs, so the content stays as
            // written.
            Assert.Equal("not-a-mschxudp-file", File.ReadAllText(bad));
        }

        [Fact]
        public void ValidateRefusesWhatTheFileCannotHold()
        {
            // Mixed-case letters and position 9, the upper bound, are accepted.
            LexFile.Validate(new PhraseEntry("SJt", 9, "x"));
            // Each entry breaks exactly one rule: empty pinyin, a space, a digit, position 0,
            // position 10, or empty text.
            PhraseEntry[] refused = new PhraseEntry[]
            {
                new PhraseEntry("", 1, "x"),
                new PhraseEntry("s j", 1, "x"),
                new PhraseEntry("sj1", 1, "x"),
                new PhraseEntry("sj", 0, "x"),
                new PhraseEntry("sj", 10, "x"),
                new PhraseEntry("sj", 1, ""),
            };
            foreach (PhraseEntry entry in refused)
            {
                Exception ex = Assert.ThrowsAny<ArgumentException>(delegate { LexFile.Validate(entry); });
                // The message must contain a CJK unified ideograph.
                Assert.Matches("[\u4e00-\u9fff]", ex.Message);
            }
        }
    }
}
