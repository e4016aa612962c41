/*
 * Logger's own rules: one timestamped line per call with its level, saved to the file that
 * LogPath names, and no path (and no exception) when the folder cannot be used.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MyWinPref.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mywinpref-log-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void SaveWritesOneTimestampedLinePerCallWithItsLevel()
        {
            Logger log = new Logger(Path.Combine(_folder, "logs"));
            log.Info("一");
            log.Warn("二");
            log.Error("三");
            // LogPath is set when the logger is created, but nothing is written until Save.
            Assert.False(File.Exists(log.LogPath));
            log.Save();

            Assert.Equal(Path.Combine(_folder, "logs"), Path.GetDirectoryName(log.LogPath));
            string[] lines = File.ReadAllLines(log.LogPath);
            Assert.Equal(3, lines.Length);
            // Only the first line is checked in full: a date and time, the level in brackets, then
            // the message.
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[INFO\] 一$"), lines[0]);
            Assert.Matches(new Regex(@"\[WARN\] 二$"), lines[1]);
            Assert.Matches(new Regex(@"\[ERROR\] 三$"), lines[2]);
        }

        [Fact]
        public void UnusableFolderGivesNoPathAndSaveNeverThrows()
        {
            Directory.CreateDirectory(_folder);
            string file = Path.Combine(_folder, "not-a-folder");
            File.WriteAllText(file, "");
            // A file stands where the folder should be, so CreateDirectory throws and LogPath
            // becomes null. Info and Save must then return without throwing.
            Logger log = new Logger(file);
            Assert.Null(log.LogPath);
            log.Info("一");
            log.Save();

            Logger moved = new Logger(Path.Combine(_folder, "logs"));
            Directory.Delete(Path.Combine(_folder, "logs"));
            // The folder was usable when the logger was created. Replacing it with a file makes
            // Save's CreateDirectory throw, and Save swallows the error.
            File.WriteAllText(Path.Combine(_folder, "logs"), "");
            moved.Info("一");
            moved.Save();
        }
    }
}
