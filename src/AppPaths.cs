/*
 * Resolves where the app keeps its files. The data folder and its config, backup and log paths are
 * chosen lazily on first access through EnsureInit and cached in static fields. The executable,
 * AppData and Pinyin lexicon paths are recomputed on every read.
 */
using System;
using System.IO;

namespace MyWinPref
{
    public static class AppPaths
    {
        private static string _baseDir;
        private static string _configPath;
        private static string _backupRoot;
        private static string _logRoot;

        public static string ExeDir
        {
            get
            {
                return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            }
        }

        public static string ExePath
        {
            get
            {
                return System.Windows.Forms.Application.ExecutablePath;
            }
        }

        public static string BaseDir
        {
            get { EnsureInit(); return _baseDir; }
        }

        public static string ConfigPath
        {
            get { EnsureInit(); return _configPath; }
        }

        public static string BackupRoot
        {
            get { EnsureInit(); return _backupRoot; }
        }

        public static string LogRoot
        {
            get { EnsureInit(); return _logRoot; }
        }

        public static string AppDataDir
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
        }

        public static string LexDir
        {
            get { return Path.Combine(AppDataDir, @"Microsoft\InputMethod\Chs"); }
        }

        public static string LexPath
        {
            get { return Path.Combine(LexDir, "ChsPinyinEUDPv1.lex"); }
        }

        /// <summary>
        /// _baseDir doubles as the initialized flag, so the folder choice and folder creation
        /// happen once per process.
        /// </summary>
        private static void EnsureInit()
        {
            if (_baseDir != null)
            {
                return;
            }
            string preferred = ExeDir;
            // The executable's folder is used only if a test file can actually be created and
            // deleted there. Otherwise, for example under a protected install folder, data goes to
            // LocalApplicationData\MyWinPref.
            if (IsWritable(preferred))
            {
                _baseDir = preferred;
            }
            else
            {
                _baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MyWinPref");
            }
            // Creation errors are swallowed here, so an unusable folder only shows up later, when
            // file operations on it fail.
            try { Directory.CreateDirectory(_baseDir); } catch { }
            _configPath = Path.Combine(_baseDir, "config.json");
            _backupRoot = Path.Combine(_baseDir, "backups");
            _logRoot = Path.Combine(_baseDir, "logs");
            try { Directory.CreateDirectory(_backupRoot); } catch { }
            try { Directory.CreateDirectory(_logRoot); } catch { }
        }

        private static bool IsWritable(string dir)
        {
            try
            {
                // A random GUID in the name keeps the probe from colliding with an existing file.
                string test = Path.Combine(dir, ".mywinpref-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream fs = File.Create(test)) { }
                File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
