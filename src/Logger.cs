/*
 * Collects one run's log lines in memory, each stamped with the time and its level, and writes them
 * to a single file in the log folder when Save is called. The file name is chosen when the logger
 * is created, so callers can show the path before anything is written. Logging never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MyWinPref
{
    public class Logger
    {
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// The file Save writes to, or null when the log folder cannot be created.
        /// </summary>
        public string LogPath { get; private set; }

        public Logger(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                LogPath = Path.Combine(folder, "MyWinPref-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
            }
            catch
            {
                LogPath = null;
            }
        }

        public void Info(string message)
        {
            Add("INFO", message);
        }

        public void Warn(string message)
        {
            Add("WARN", message);
        }

        public void Error(string message)
        {
            Add("ERROR", message);
        }

        private void Add(string level, string message)
        {
            lock (_lines)
            {
                _lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message);
            }
        }

        /// <summary>
        /// Writes every line kept so far, replacing the file from an earlier Save; errors are
        /// ignored.
        /// </summary>
        public void Save()
        {
            if (LogPath == null)
            {
                return;
            }
            try
            {
                lock (_lines)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.WriteAllLines(LogPath, _lines.ToArray(), new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }
    }
}
