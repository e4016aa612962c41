/*
 * Runs the tool as a Windows Forms window when started without arguments, or otherwise as a
 * console command runner that dispatches to self-test, status, apply or revert. RegistryHelper
 * reads and writes DWORD and default string values under the current user's hive. RegistrySnapshot
 * records a value's prior state so that it can later be written back or removed. SelfTestRunner
 * exercises the phrase file's write, read and update paths on a temporary copy and only reads the
 * user's real file. Each console branch that creates a Logger saves it before returning its exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MyWinPref
{
    /// <summary>
    /// Entry point that chooses between the window and the console command path, and holds the
    /// console output helpers.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Passing -1 asks Windows to attach to the parent process's console, so output appears in
        /// the terminal that launched the tool.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Fallback that creates a fresh console window when there is no parent console to attach
        /// to.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        /// <summary>
        /// Exit codes from the console path are 0 for success, 2 for a failed operation and 1 for
        /// an unrecognized switch; the window path always returns 0.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Any argument at all, even an unknown one, selects the console path instead of the
            // window.
            bool cli = args != null && args.Length > 0;
            if (!cli)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }

            // Console setup must come before RunCli so that its Console.WriteLine calls have a
            // console to write to.
            PrepareConsole();
            return RunCli(args);
        }

        private static void PrepareConsole()
        {
            try
            {
                // When attaching fails, for example because there is no parent console, a new
                // console is allocated instead.
                if (!AttachConsole(-1))
                {
                    AllocConsole();
                }
            }
            catch { }

            try
            {
                // UTF-8 without a byte-order mark lets the Chinese text print correctly; errors
                // are ignored so that a failing console setup never stops the command itself.
                Console.OutputEncoding = new UTF8Encoding(false);
            }
            catch { }
        }

        /// <summary>
        /// Switches are tested in a fixed order (help, self-test, status, apply, revert) and the
        /// first match wins, so "--status --apply" only prints status.
        /// </summary>
        private static int RunCli(string[] args)
        {
            List<string> arguments = new List<string>();
            if (args != null)
            {
                foreach (string arg in args)
                {
                    // Trimming and invariant lower-casing let " --APPLY" match "--apply"; null
                    // entries become empty strings, which match no switch.
                    arguments.Add(arg == null ? "" : arg.Trim().ToLowerInvariant());
                }
            }

            if (arguments.Count == 0 || Has(arguments, "--help") || Has(arguments, "-h") || Has(arguments, "/?"))
            {
                PrintHelp();
                return 0;
            }

            // These objects are built only after the help check, so asking for help never loads
            // the config or creates a log.
            AppEnvironment environment = new AppEnvironment();
            AppConfig config = AppConfig.Load(AppPaths.ConfigPath);
            Logger log = new Logger(AppPaths.LogRoot);
            PreferenceManager manager = new PreferenceManager(environment, log);

            if (Has(arguments, "--self-test"))
            {
                bool ok = SelfTestRunner.Run();
                log.Save();
                // A self-test failure maps to exit code 2, the same code used for a failed apply
                // or revert.
                return ok ? 0 : 2;
            }

            if (Has(arguments, "--status"))
            {
                PrintStatus(environment, config, manager);
                log.Save();
                return 0;
            }

            if (Has(arguments, "--apply"))
            {
                // --dry-run and --no-restart are only read here, so they have no effect alongside
                // any other switch; Explorer restarts unless --no-restart is given.
                bool dryRun = Has(arguments, "--dry-run");
                bool restart = !Has(arguments, "--no-restart");
                ApplyReport report = manager.Apply(config, dryRun, restart);
                PrintReport(report, log, dryRun);
                log.Save();
                // The exit code follows the report's overall Success flag, not the result of any
                // single item.
                return report.Success ? 0 : 2;
            }

            if (Has(arguments, "--revert"))
            {
                string message;
                // The message is printed and logged whether or not the revert succeeded.
                bool ok = manager.RevertLatest(out message);
                Console.WriteLine(message);
                log.Info(message);
                log.Save();
                return ok ? 0 : 2;
            }

            // Reached when arguments exist but none of them is a known switch, for example
            // "--aply"; help is printed and exit code 1 separates this usage error from an
            // operation failure.
            PrintHelp();
            return 1;
        }

        /// <summary>
        /// Exact comparison against the already normalized arguments; a form such as "--apply=yes"
        /// does not match.
        /// </summary>
        private static bool Has(List<string> arguments, string name)
        {
            foreach (string item in arguments)
            {
                if (item == name)
                {
                    return true;
                }
            }
            return false;
        }

        private static void PrintStatus(AppEnvironment environment, AppConfig config, PreferenceManager manager)
        {
            Console.WriteLine("MyWinPref " + BackupManager.GetAppVersion());
            Console.WriteLine("系统：" + environment.OsDisplay);
            Console.WriteLine("权限：" + environment.UserModeText);
            Console.WriteLine("微软拼音：" + environment.PinyinText);
            Console.WriteLine("配置文件：" + AppPaths.ConfigPath);
            Console.WriteLine("词库路径：" + environment.LexPath);
            Console.WriteLine();

            // Each item line shows "[x]" or "[ ]" from Selected, then the title and state text,
            // plus a not-applicable note when Supported is false.
            List<PreferenceItem> items = manager.Inspect(config);
            foreach (PreferenceItem item in items)
            {
                string mark = item.Selected ? "[x]" : "[ ]";
                Console.WriteLine(mark + " " + item.Title + "：" + item.StateText + (item.Supported ? "" : "（不适用）"));
                if (!string.IsNullOrEmpty(item.Detail))
                {
                    // Every "\n" in a multi-line Detail is replaced by a newline and six spaces,
                    // so each following line stays indented under its item.
                    Console.WriteLine("      " + item.Detail.Replace("\n", Environment.NewLine + "      "));
                }
            }
        }

        private static void PrintReport(ApplyReport report, Logger log, bool dryRun)
        {
            // The header differs for a dry run so that preview output cannot be mistaken for
            // applied changes.
            Console.WriteLine(dryRun ? "==== 预览（未写入） ====" : "==== 应用结果 ====");
            foreach (ApplyItemResult item in report.Items)
            {
                string prefix = item.Success ? "[成功] " : "[失败] ";
                Console.WriteLine(prefix + item.Title + "：" + item.Message);
            }
            // The backup line appears only when the report carries a non-empty backup directory.
            if (!string.IsNullOrEmpty(report.BackupDir))
            {
                Console.WriteLine("备份：" + report.BackupDir);
            }
            if (report.ExplorerRestarted)
            {
                Console.WriteLine("资源管理器已重启。");
            }
            // The log path is printed only when the logger has one.
            if (log.LogPath != null)
            {
                Console.WriteLine("日志：" + log.LogPath);
            }
        }

        private static void PrintHelp()
        {
            Console.WriteLine("MyWinPref - Windows 个人偏好一键设置");
            Console.WriteLine();
            Console.WriteLine("用法：");
            Console.WriteLine("  MyWinPref.exe                 打开图形界面");
            Console.WriteLine("  MyWinPref-cli.exe --status    查看当前状态");
            Console.WriteLine("  MyWinPref-cli.exe --apply     应用配置");
            Console.WriteLine("  MyWinPref-cli.exe --apply --dry-run   只预览，不写入");
            Console.WriteLine("  MyWinPref-cli.exe --apply --no-restart 不自动重启资源管理器");
            Console.WriteLine("  MyWinPref-cli.exe --revert    撤销最近一次更改");
            Console.WriteLine("  MyWinPref-cli.exe --self-test 运行词库读写自检");
            Console.WriteLine();
            Console.WriteLine("命令行请使用 MyWinPref-cli.exe；MyWinPref.exe 用于双击打开图形界面。");
        }
    }

    /// <summary>
    /// Every method here works under HKEY_CURRENT_USER; reads swallow errors and return a fallback,
    /// while writes throw.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Key paths relative to HKEY_CURRENT_USER; the two CLSID paths sit under the per-user
        /// Software\Classes branch.
        /// </summary>
        public const string AdvancedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        public const string ClsidLegacy = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
        public const string ClsidKb5132061 = @"Software\Classes\CLSID\{51668040-5e31-4023-bbe3-149163bd80f1}";

        /// <summary>
        /// Appends the InprocServer32 subkey name to a CLSID key path.
        /// </summary>
        public static string InprocServer32(string clsidKeyPath)
        {
            return clsidKeyPath + @"\InprocServer32";
        }

        /// <summary>
        /// Returns defaultValue when the key or value is missing, reading fails, or the value
        /// cannot be parsed; for example a string value "1" yields 1, while "abc" yields
        /// defaultValue.
        /// </summary>
        public static int GetDword(string keyPath, string valueName, int defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false))
                {
                    if (key == null)
                    {
                        return defaultValue;
                    }
                    object raw = key.GetValue(valueName, null);
                    if (raw == null)
                    {
                        return defaultValue;
                    }
                    // A REG_DWORD comes back as an int and is returned as is; other kinds go
                    // through text parsing below.
                    if (raw is int)
                    {
                        return (int)raw;
                    }
                    int parsed;
                    if (int.TryParse(Convert.ToString(raw), out parsed))
                    {
                        return parsed;
                    }
                }
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// CreateSubKey opens or creates the whole path for writing; registry errors are not
        /// caught, so the caller sees them.
        /// </summary>
        public static void SetDword(string keyPath, string valueName, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("无法创建注册表键：" + keyPath);
                }
                key.SetValue(valueName, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// True only when the key's unnamed default value exists and is an empty string; a missing
        /// key, a missing default, a non-string kind or a read error all give false.
        /// </summary>
        public static bool HasEmptyDefault(string keyPath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    // A null name reads the key's unnamed default value.
                    object value = key.GetValue(null, null);
                    if (value == null)
                    {
	                        return false;
                    }
                    string text = value as string;
                    return text != null && text.Length == 0;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Creates the key when needed and sets its default value to an empty REG_SZ, the state
        /// HasEmptyDefault checks for.
        /// </summary>
        public static void SetEmptyDefault(string keyPath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("无法创建注册表键：" + keyPath);
                }
                key.SetValue(null, "", RegistryValueKind.String);
            }
        }

        public static void DeleteTree(string keyPath)
        {
            try
            {
                // The false argument makes a missing key a no-op; any other error is swallowed
                // too, so the caller cannot tell whether the delete happened.
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Records the state of one value under HKEY_CURRENT_USER before a change so that Restore can
    /// return to it; string properties start as empty strings, not null.
    /// </summary>
    public class RegistrySnapshot
    {
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public bool KeyExisted { get; set; }
        public bool ValueExisted { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public string DeleteKeyPathIfCreated { get; set; }

        public RegistrySnapshot()
        {
            KeyPath = "";
            ValueName = "";
            Kind = "";
            Value = "";
            DeleteKeyPathIfCreated = "";
        }

        /// <summary>
        /// KeyExisted and ValueExisted separate three states: no key, key without the value, and
        /// value present; a read error keeps whatever fields were already set.
        /// </summary>
        public static RegistrySnapshot Capture(string keyPath, string valueName, string deleteKeyPathIfCreated)
        {
            RegistrySnapshot snapshot = new RegistrySnapshot();
            snapshot.KeyPath = keyPath;
            snapshot.ValueName = valueName == null ? "" : valueName;
            snapshot.DeleteKeyPathIfCreated = deleteKeyPathIfCreated == null ? "" : deleteKeyPathIfCreated;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false))
                {
                    snapshot.KeyExisted = key != null;
                    if (key == null)
                    {
                        return snapshot;
                    }

                    // An empty ValueName addresses the key's default value.
                    object value = key.GetValue(snapshot.ValueName, null);
                    if (value == null)
                    {
                        return snapshot;
                    }

                    snapshot.ValueExisted = true;
                    snapshot.Kind = key.GetValueKind(snapshot.ValueName).ToString();
                    // The value is stored as invariant-culture text, so a DWORD 1 becomes "1" with
                    // Kind "DWord".
                    snapshot.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            catch { }

            return snapshot;
        }

        /// <summary>
        /// Rewrites the captured value with its kind when it existed; otherwise removes either a
        /// whole created key tree or only the value.
        /// </summary>
        public void Restore(Logger log)
        {
            try
            {
                if (ValueExisted)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                    {
                        if (key == null)
                        {
                            throw new InvalidOperationException("无法打开注册表键：" + KeyPath);
                        }
                        // DWord and QWord are parsed back from their text, and nothing is written
                        // if parsing fails; any other kind is written back as a plain string.
                        if (string.Equals(Kind, "DWord", StringComparison.OrdinalIgnoreCase))
                        {
                            int intValue;
                            if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                            {
                                key.SetValue(ValueName, intValue, RegistryValueKind.DWord);
                            }
                        }
                        else if (string.Equals(Kind, "QWord", StringComparison.OrdinalIgnoreCase))
                        {
                            long longValue;
                            if (long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
                            {
                                key.SetValue(ValueName, longValue, RegistryValueKind.QWord);
                            }
                        }
                        else
                        {
                            key.SetValue(ValueName, Value == null ? "" : Value, RegistryValueKind.String);
                        }
                    }
                    log.Info("已恢复注册表值：" + Describe() + " = " + Value);
                    return;
                }

                // The tree is deleted only when a delete path was given and KeyPath itself did not
                // exist at capture time; otherwise only the single value is removed and the key is
                // kept.
                if (!string.IsNullOrEmpty(DeleteKeyPathIfCreated) && !KeyExisted)
                {
                    RegistryHelper.DeleteTree(DeleteKeyPathIfCreated);
                    log.Info("已删除工具创建的注册表键：" + DeleteKeyPathIfCreated);
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                    {
                        if (key != null)
                        {
                            try
                            {
                                // The false argument makes a missing value a no-op.
                                key.DeleteValue(ValueName, false);
                                log.Info("已删除注册表值：" + Describe());
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("恢复注册表失败：" + Describe() + "：" + ex.Message);
            }
        }

        public string Describe()
        {
            // An empty ValueName is shown as "(默认)"; for example KeyPath "A\B" with an empty name
            // gives "A\B\(默认)".
            string name = string.IsNullOrEmpty(ValueName) ? "(默认)" : ValueName;
            return KeyPath + "\\" + name;
        }
    }

    public static class SelfTestRunner
    {
        public static bool Run()
        {
            // A GUID in "N" format gives each run its own temporary folder, so parallel or
            // leftover runs cannot collide.
            string temp = Path.Combine(Path.GetTempPath(), "MyWinPref-selftest-" + Guid.NewGuid().ToString("N"));
            string testFile = Path.Combine(temp, "ChsPinyinEUDPv1.lex");
            // Because the right side of each "all &=" is always evaluated, every check runs and
            // prints even after an earlier one has failed.
            bool all = true;

            try
            {
                Directory.CreateDirectory(temp);

                List<PhraseEntry> initial = new List<PhraseEntry>();
                initial.Add(new PhraseEntry("sj", 1, "%yyyy%-%MM%-%dd% %HH%:%mm%:%ss%"));
                initial.Add(new PhraseEntry("sjt", 1, "%yyyy%%MM%%dd%_%HH%%mm%%ss%"));
                // The temporary file does not exist yet, so this call creates it from scratch.
                LexFile.Upsert(testFile, initial);

                List<PhraseEntry> readBack = LexFile.ReadAll(testFile);
                all &= Expect(readBack.Count == 2, "写入后应读到 2 条短语");
                all &= Expect(Contains(readBack, "sj", "%yyyy%-%MM%-%dd% %HH%:%mm%:%ss%"), "应读到 sj 时间短语");
                all &= Expect(Contains(readBack, "sjt", "%yyyy%%MM%%dd%_%HH%%mm%%ss%"), "应读到 sjt 时间戳短语");

                byte[] content = File.ReadAllBytes(testFile);
                // Reads three 32-bit header fields at offsets 20, 24 and 28; with 2 records the
                // first is expected to be 68 + 4 * 1 = 72.
                int offset = BitConverter.ToInt32(content, 20);
                int length = BitConverter.ToInt32(content, 24);
                int count = BitConverter.ToInt32(content, 28);
                all &= Expect(offset == 68 + 4 * (readBack.Count - 1), "0x14 应指向第一条记录（0x44 + 4*(count-1)）");
                all &= Expect(length == content.Length, "0x18 应等于文件总长度");
                all &= Expect(count == readBack.Count, "0x1C 应等于记录数");

                List<PhraseEntry> update = new List<PhraseEntry>();
                update.Add(new PhraseEntry("sj", 1, "TEST-%yyyy%"));
                // Upsert returns how many existing entries it replaced; updating "sj" must report
                // 1 and leave "sjt" in place.
                int replaced = LexFile.Upsert(testFile, update);
                List<PhraseEntry> afterUpdate = LexFile.ReadAll(testFile);
                all &= Expect(replaced == 1, "覆盖计数应为 1");
                all &= Expect(afterUpdate.Count == 2, "更新后仍应有 2 条短语");
                all &= Expect(Contains(afterUpdate, "sj", "TEST-%yyyy%"), "sj 应被更新");
                all &= Expect(Contains(afterUpdate, "sjt", "%yyyy%%MM%%dd%_%HH%%mm%%ss%"), "sjt 不应被删除");

                string badFile = Path.Combine(temp, "bad-format.lex");
                File.WriteAllText(badFile, "not-a-mschxudp-file");
                bool rejected = false;
                // Only InvalidDataException counts as a correct rejection; any other exception
                // escapes to the outer catch and fails the whole run.
                try
                {
                    LexFile.Upsert(badFile, initial);
                }
                catch (InvalidDataException)
                {
                    rejected = true;
                }
                all &= Expect(rejected, "非 mschxudp 格式应拒绝写入");
                // The bad file's text must be unchanged, which shows the format is checked before
                // anything is written.
                all &= Expect(File.ReadAllText(badFile) == "not-a-mschxudp-file", "拒绝写入时不应修改原文件");

                // The user's real phrase file is only read and counted, never written.
                if (File.Exists(AppPaths.LexPath))
                {
                    List<PhraseEntry> real = LexFile.ReadAll(AppPaths.LexPath);
                    Console.WriteLine("当前用户词库可读，共 " + real.Count + " 条短语（未修改）。");
                }
                else
                {
                    Console.WriteLine("当前用户没有自定义词库文件，跳过真实词库只读检查。");
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception marks the run as failed, in addition to any checks
                // already printed.
                all = false;
                Console.WriteLine("自检异常：" + ex.Message);
            }
            finally
            {
                // Cleanup runs in finally and ignores its own errors, so a leftover temporary
                // folder never changes the test result.
                try
                {
                    if (Directory.Exists(temp))
                    {
                        Directory.Delete(temp, true);
                    }
                }
                catch { }
            }

            Console.WriteLine(all ? "SELF-TEST: PASS" : "SELF-TEST: FAIL");
            return all;
        }

        /// <summary>
        /// Prints an OK or FAIL line for the check and passes the condition through, so results can
        /// be combined with &amp;=.
        /// </summary>
        private static bool Expect(bool condition, string message)
        {
            Console.WriteLine((condition ? "  [OK] " : "  [FAIL] ") + message);
            return condition;
        }

        /// <summary>
        /// Pinyin is matched case-insensitively, while the phrase text must match exactly,
        /// character for character.
        /// </summary>
        private static bool Contains(List<PhraseEntry> entries, string pinyin, string text)
        {
            foreach (PhraseEntry entry in entries)
            {
                if (string.Equals(entry.Pinyin, pinyin, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entry.Text, text, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
