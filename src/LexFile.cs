/*
 * Reads and writes the Microsoft Pinyin user phrase file (ChsPinyinEUDPv1.lex, format "mschxudp").
 * A 0x40-byte header is followed by a table of record offsets relative to the first record and
 * then the records themselves; each record holds the candidate position, the pinyin and the
 * phrase text as UTF-16LE strings ended by 00 00. Records that are kept from an existing file are
 * copied byte for byte. A file that does not start with "mschxudp" is never written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MyWinPref
{
    public static class LexFile
    {
        private const int HeaderSize = 0x40;
        private const int RecordHeaderSize = 0x10;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("mschxudp");

        /// <summary>
        /// A missing file gives an empty list; a file in another format throws
        /// InvalidDataException.
        /// </summary>
        public static List<PhraseEntry> ReadAll(string path)
        {
            List<PhraseEntry> entries = new List<PhraseEntry>();
            foreach (byte[] record in ReadRecords(path))
            {
                entries.Add(ParseRecord(record));
            }
            return entries;
        }

        public static bool IsSupportedFile(string path)
        {
            try
            {
                return File.Exists(path) && HasMagic(File.ReadAllBytes(path));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the records whose pinyin equals an entry's pinyin (ignoring case), keeps all
        /// others, appends the entries and returns how many old records were replaced.
        /// </summary>
        public static int Upsert(string path, List<PhraseEntry> entries)
        {
            List<byte[]> records = ReadRecords(path);
            List<byte[]> kept = new List<byte[]>();
            foreach (byte[] record in records)
            {
                string pinyin = ParseRecord(record).Pinyin;
                bool replaced = false;
                foreach (PhraseEntry entry in entries)
                {
                    if (string.Equals(entry.Pinyin, pinyin, StringComparison.OrdinalIgnoreCase))
                    {
                        replaced = true;
                        break;
                    }
                }
                if (!replaced)
                {
                    kept.Add(record);
                }
            }
            Write(path, kept, entries);
            return records.Count - kept.Count;
        }

        /// <summary>
        /// Afterwards the file holds exactly these entries.
        /// </summary>
        public static void ReplaceAll(string path, List<PhraseEntry> entries)
        {
            ReadRecords(path);
            Write(path, new List<byte[]>(), entries);
        }

        public static void Validate(PhraseEntry entry)
        {
            if (entry == null || String.IsNullOrEmpty(entry.Pinyin))
            {
                throw new ArgumentException("短语的拼音不能为空。");
            }
            foreach (char ch in entry.Pinyin)
            {
                if (!((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')))
                {
                    throw new ArgumentException("拼音只能包含字母 a-z：" + entry.Pinyin);
                }
            }
            if (entry.Index < 1 || entry.Index > 9)
            {
                throw new ArgumentException("候选位置必须在 1 到 9 之间：" + entry.Pinyin + " = " + entry.Index);
            }
            if (String.IsNullOrEmpty(entry.Text))
            {
                throw new ArgumentException("短语内容不能为空：" + entry.Pinyin);
            }
        }

        private static bool HasMagic(byte[] data)
        {
            if (data.Length < Magic.Length)
            {
                return false;
            }
            for (int i = 0; i < Magic.Length; i++)
            {
                if (data[i] != Magic[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Splits an existing file into its raw records; a missing file has none.
        /// </summary>
        private static List<byte[]> ReadRecords(string path)
        {
            List<byte[]> records = new List<byte[]>();
            if (!File.Exists(path))
            {
                return records;
            }
            byte[] data = File.ReadAllBytes(path);
            if (!HasMagic(data) || data.Length < HeaderSize)
            {
                throw new InvalidDataException("不是 mschxudp 格式的词库文件：" + path);
            }
            int tableStart = BitConverter.ToInt32(data, 0x10);
            int first = BitConverter.ToInt32(data, 0x14);
            int count = BitConverter.ToInt32(data, 0x1C);
            if (count < 0 || tableStart < HeaderSize || first < tableStart + 4 * count || first > data.Length)
            {
                throw new InvalidDataException("词库文件头已损坏：" + path);
            }
            for (int i = 0; i < count; i++)
            {
                int start = first + BitConverter.ToInt32(data, tableStart + 4 * i);
                int end = i + 1 < count ? first + BitConverter.ToInt32(data, tableStart + 4 * (i + 1)) : data.Length;
                if (start < first || end > data.Length || end - start < RecordHeaderSize)
                {
                    throw new InvalidDataException("词库记录偏移无效：" + path);
                }
                byte[] record = new byte[end - start];
                Array.Copy(data, start, record, 0, record.Length);
                records.Add(record);
            }
            return records;
        }

        private static PhraseEntry ParseRecord(byte[] record)
        {
            int textStart = BitConverter.ToUInt16(record, 4);
            if (textStart < RecordHeaderSize || textStart > record.Length)
            {
                throw new InvalidDataException("词库记录格式无效。");
            }
            string pinyin = ReadString(record, RecordHeaderSize, textStart);
            string text = ReadString(record, textStart, record.Length);
            return new PhraseEntry(pinyin, record[6], text);
        }

        /// <summary>
        /// Reads UTF-16LE text from start up to its 00 00 terminator or the limit.
        /// </summary>
        private static string ReadString(byte[] data, int start, int limit)
        {
            int end = start;
            while (end + 1 < limit && (data[end] != 0 || data[end + 1] != 0))
            {
                end += 2;
            }
            return Encoding.Unicode.GetString(data, start, Math.Min(end, limit) - start);
        }

        private static byte[] BuildRecord(PhraseEntry entry, int stamp)
        {
            Validate(entry);
            byte[] pinyin = Encoding.Unicode.GetBytes(entry.Pinyin + "\0");
            byte[] text = Encoding.Unicode.GetBytes(entry.Text + "\0");
            byte[] record = new byte[RecordHeaderSize + pinyin.Length + text.Length];
            BitConverter.GetBytes((ushort)0x10).CopyTo(record, 0);
            BitConverter.GetBytes((ushort)0x10).CopyTo(record, 2);
            BitConverter.GetBytes((ushort)(RecordHeaderSize + pinyin.Length)).CopyTo(record, 4);
            record[6] = (byte)entry.Index;
            record[7] = 0x06;
            BitConverter.GetBytes(stamp).CopyTo(record, 12);
            pinyin.CopyTo(record, RecordHeaderSize);
            text.CopyTo(record, RecordHeaderSize + pinyin.Length);
            return record;
        }

        /// <summary>
        /// Writes the kept raw records followed by the new entries; the folder is created when
        /// missing.
        /// </summary>
        private static void Write(string path, List<byte[]> kept, List<PhraseEntry> entries)
        {
            int stamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            List<byte[]> records = new List<byte[]>(kept);
            foreach (PhraseEntry entry in entries)
            {
                records.Add(BuildRecord(entry, stamp));
            }

            int first = HeaderSize + 4 * records.Count;
            int length = first;
            foreach (byte[] record in records)
            {
                length += record.Length;
            }

            byte[] data = new byte[length];
            Magic.CopyTo(data, 0);
            BitConverter.GetBytes(0x00600002).CopyTo(data, 0x08);
            BitConverter.GetBytes(1).CopyTo(data, 0x0C);
            BitConverter.GetBytes(HeaderSize).CopyTo(data, 0x10);
            BitConverter.GetBytes(first).CopyTo(data, 0x14);
            BitConverter.GetBytes(length).CopyTo(data, 0x18);
            BitConverter.GetBytes(records.Count).CopyTo(data, 0x1C);
            BitConverter.GetBytes(stamp).CopyTo(data, 0x20);

            int offset = 0;
            for (int i = 0; i < records.Count; i++)
            {
                BitConverter.GetBytes(offset).CopyTo(data, HeaderSize + 4 * i);
                records[i].CopyTo(data, first + offset);
                offset += records[i].Length;
            }

            string dir = Path.GetDirectoryName(path);
            if (!String.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllBytes(path, data);
        }
    }
}
