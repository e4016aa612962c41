/*
 * A throw-away stand-in for one user's Windows: its own HOME (HKCU under ~/.mono/registry and the
 * Microsoft Pinyin folder), its own HKLM store with a chosen build number, and a copy of
 * MyWinPref-cli.exe in its own folder, so that config.json, backups/ and logs/ land there. The
 * console program is run the way a user runs it, with stubs/ on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MyWinPref.Tests
{
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Root;
        public readonly string Home;
        public readonly string AppDir;

        public Sandbox(string buildNumber)
        {
            Root = Path.Combine(Path.GetTempPath(), "mywinpref-test-" + Guid.NewGuid().ToString("N"));
            Home = Path.Combine(Root, "home");
            AppDir = Path.Combine(Root, "app");
            Directory.CreateDirectory(Path.GetDirectoryName(LexPath));
            Directory.CreateDirectory(AppDir);
            File.Copy(Path.Combine(RepoDir, "bin", "MyWinPref-cli.exe"), Path.Combine(AppDir, "MyWinPref-cli.exe"));
            WriteBuildNumber(Path.Combine(Root, "hklm"), buildNumber);
        }

        /// <summary>
        /// The repository folder, two levels above tests/bin where this assembly runs.
        /// </summary>
        public static string RepoDir
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..")); }
        }

        public string LexPath
        {
            get { return Path.Combine(Home, ".config", "Microsoft", "InputMethod", "Chs", "ChsPinyinEUDPv1.lex"); }
        }

        public string ConfigPath
        {
            get { return Path.Combine(AppDir, "config.json"); }
        }

        /// <summary>
        /// Writes the HKLM CurrentBuildNumber that AppEnvironment reads into a Mono registry store.
        /// </summary>
        public static void WriteBuildNumber(string store, string buildNumber)
        {
            string key = Path.Combine(store, "LocalMachine", "software", "microsoft", "windows nt", "currentversion");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"CurrentBuildNumber\" type=\"string\">" + buildNumber + "</value>\n</values>");
        }

        /// <summary>
        /// The file where Mono keeps an HKCU key's values in this HOME (key names in lower case);
        /// it exists while the key does.
        /// </summary>
        public string UserValuesFile(string keyPath)
        {
            string dir = Path.Combine(Home, ".mono", "registry", "CurrentUser", keyPath.ToLowerInvariant().Replace('\\', '/'));
            return Path.Combine(dir, "values.xml");
        }

        public int Run(out string output, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono");
            info.Arguments = "\"" + Path.Combine(AppDir, "MyWinPref-cli.exe") + "\" " + string.Join(" ", args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = new UTF8Encoding(false);
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "hklm");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["PATH"] = Path.Combine(RepoDir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
            {
                StringBuilder errors = new StringBuilder();
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    errors.AppendLine(e.Data);
                };
                process.BeginErrorReadLine();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                output += errors.ToString();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch
            {
            }
        }
    }
}
