/*
 * The console jobs, each run as a user runs MyWinPref-cli.exe in a sandboxed Windows stand-in,
 * followed by the rules and error paths they rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyWinPref.Tests
{
    /// <summary>
    /// Each test builds a fresh Sandbox, runs the console program through Sandbox.Run, and then
    /// checks the exit code, the printed lines and the files left in the sandbox. The assembly
    /// attribute above turns off xUnit's parallel runs, so the tests in this assembly run one at a
    /// time.
    /// </summary>
    public class ConsoleTests
    {
        /// <summary>
        /// Sandbox writes this value as the HKLM CurrentBuildNumber. The tests only choose between
        /// the two constants.
        /// </summary>
        private const string Windows11 = "22631";
        private const string Windows10 = "19045";
        /// <summary>
        /// Mono keeps each HKCU key as a folder with a values.xml inside, and UserValuesFile maps
        /// this key path to that file. The file existing therefore means the key exists.
        /// </summary>
        private const string ClassicKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";
        private const string ClassicKeyNew = @"Software\Classes\CLSID\{51668040-5e31-4023-bbe3-149163bd80f1}\InprocServer32";
        /// <summary>
        /// This is the key whose values file must not exist after a dry run and whose contents show
        /// whether ShowSuperHidden was written.
        /// </summary>
        private const string AdvancedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

        [Fact]
        public void HelpPrintsUsageAndUnknownSwitchExitsOne()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                string output;
                Assert.Equal(0, box.Run(out output, "--help"));
                Assert.Contains("MyWinPref-cli.exe --apply --dry-run", output);
                // Printing help must not create config.json.
                Assert.False(File.Exists(box.ConfigPath));

                // The switch is misspelled on purpose. An unknown switch exits with 1 and prints
                // the usage text.
                Assert.Equal(1, box.Run(out output, "--aply"));
                Assert.Contains("用法：", output);
            }
        }

        [Fact]
        public void SelfTestPasses()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                string output;
                Assert.Equal(0, box.Run(out output, "--self-test"));
                Assert.Contains("SELF-TEST: PASS", output);
                Assert.DoesNotContain("[FAIL]", output);
            }
        }

        [Fact]
        public void StatusShowsEnvironmentAndFourItems()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                string output;
                // On a fresh sandbox every item reports that it is not applied. The phrase item
                // counts the two phrases, sj and sjt, that --apply adds in the test below.
                Assert.Equal(0, box.Run(out output, "--status"));
                Assert.Contains("系统：Windows 11", output);
                Assert.Contains("[x] 资源管理器：Win10 经典右键菜单：未启用", output);
                Assert.Contains("[x] 显示隐藏的项目和文件夹：未显示", output);
                Assert.Contains("[x] 显示文件扩展名：未显示", output);
                Assert.Contains("[x] 输入法：快速输入当前时间：缺少 2 条", output);
            }
        }

        [Fact]
        public void ApplyWritesItemsBackupAndLogAndRestartsExplorer()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                // Upsert creates the phrase file here. ReadRecords treats the missing file as
                // empty, and Write creates the folder.
                LexFile.Upsert(box.LexPath, Phrases("abc", "甲"));
                string output;
                Assert.Equal(0, box.Run(out output, "--apply"));
                Assert.DoesNotContain("[失败]", output);
                Assert.Contains("explorer.exe (stand-in) started", output);
                Assert.Contains("资源管理器已重启。", output);
                Assert.True(File.Exists(box.UserValuesFile(ClassicKey)));
                Assert.True(File.Exists(box.UserValuesFile(ClassicKeyNew)));
                // LineValue takes the path printed after each prefix. The backup folder must exist
                // and the log file must contain the completion message.
                Assert.True(Directory.Exists(LineValue(output, "备份：")));
                Assert.Contains("应用完成", File.ReadAllText(LineValue(output, "日志：")));
                // Merging keeps the phrase that was there before.
                Assert.Equal(new string[] { "abc", "sj", "sjt" }, Pinyins(LexFile.ReadAll(box.LexPath)));

                // A second run with --status reads back the state that --apply left.
                Assert.Equal(0, box.Run(out output, "--status"));
                Assert.Contains("经典右键菜单：已启用", output);
                Assert.Contains("显示文件扩展名：已显示", output);
                Assert.Contains("快速输入当前时间：已配置", output);
            }
        }

        [Fact]
        public void DryRunWritesNothing()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                string output;
                Assert.Equal(0, box.Run(out output, "--apply", "--dry-run"));
                Assert.Contains("==== 预览（未写入） ====", output);
                Assert.False(File.Exists(box.LexPath));
                Assert.False(File.Exists(box.UserValuesFile(AdvancedKey)));
                // GetDirectories throws when the folder is absent, so this check also needs
                // backups/ to exist while it stays empty.
                Assert.Empty(Directory.GetDirectories(Path.Combine(box.AppDir, "backups")));
            }
        }

        [Fact]
        public void NoRestartAppliesWithoutStartingExplorer()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                string output;
                // The settings are still written, but neither the restart output nor the restart
                // message may appear.
                Assert.Equal(0, box.Run(out output, "--apply", "--no-restart"));
                Assert.True(File.Exists(box.UserValuesFile(ClassicKey)));
                Assert.True(File.Exists(box.UserValuesFile(ClassicKeyNew)));
                Assert.DoesNotContain("stand-in", output);
                Assert.DoesNotContain("资源管理器已重启。", output);
            }
        }

        [Fact]
        public void RevertRestoresLatestBackupAndFailsWithoutOne()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                string output;
                // Before any --apply there is no backup, and --revert exits with 2.
                Assert.Equal(2, box.Run(out output, "--revert"));
                Assert.Contains("没有找到可用的备份。", output);

                LexFile.Upsert(box.LexPath, Phrases("abc", "甲"));
                // The snapshot is taken after seeding and before --apply. Byte equality after
                // --revert therefore shows the file returns exactly as it was, stamps included.
                byte[] before = File.ReadAllBytes(box.LexPath);
                Assert.Equal(0, box.Run(out output, "--apply", "--no-restart"));
                Assert.Equal(0, box.Run(out output, "--revert"));
                Assert.Contains("已撤销最近的更改：", output);
                Assert.Equal(before, File.ReadAllBytes(box.LexPath));
                Assert.False(File.Exists(box.UserValuesFile(ClassicKey)));
                Assert.False(File.Exists(box.UserValuesFile(ClassicKeyNew)));

                Assert.Equal(0, box.Run(out output, "--status"));
                Assert.Contains("经典右键菜单：未启用", output);
                Assert.Contains("显示隐藏的项目和文件夹：未显示", output);
                Assert.Contains("快速输入当前时间：缺少 2 条", output);
            }
        }

        [Fact]
        public void ReplaceAllModeLeavesOnlyConfiguredPhrasesAndSkipsInvalidOnes()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                LexFile.Upsert(box.LexPath, Phrases("abc", "甲"));
                AppConfig config = AppConfig.CreateDefault();
                // With mergePhrases false, the phrase file should end up holding only the
                // configured phrases, so the seeded abc must go.
                config.mergePhrases = false;
                // The hyphen fails LexFile.Validate, which allows letters only. The run must still
                // exit with 0, and this phrase must be absent from the result.
                config.pinyinPhrases.Add(new PhraseConfig("s-j", 1, "坏"));
                config.Save(box.ConfigPath);

                string output;
                Assert.Equal(0, box.Run(out output, "--apply", "--no-restart"));
                Assert.Equal(new string[] { "sj", "sjt" }, Pinyins(LexFile.ReadAll(box.LexPath)));
                Assert.Equal(0, box.Run(out output, "--status"));
                Assert.Contains("快速输入当前时间：已配置", output);
            }
        }

        [Fact]
        public void ShowSuperHiddenIsWrittenOnlyWhenConfigured()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                AppConfig config = AppConfig.CreateDefault();
                // The default config is saved unchanged, so this first run uses the default
                // tweaks.
                config.Save(box.ConfigPath);
                string output;
                Assert.Equal(0, box.Run(out output, "--apply", "--no-restart"));
                // ReadAllText throws if the values file is missing, so this line also requires the
                // key to exist without a ShowSuperHidden value.
                Assert.DoesNotContain("\"ShowSuperHidden\"", File.ReadAllText(box.UserValuesFile(AdvancedKey)));

                // Configured once every other item is already applied, it is still pending.
                config.tweaks.showSuperHidden = true;
                config.Save(box.ConfigPath);
                Assert.Equal(0, box.Run(out output, "--apply", "--no-restart"));
                Assert.Contains("\"ShowSuperHidden\"", File.ReadAllText(box.UserValuesFile(AdvancedKey)));
            }
        }

        [Fact]
        public void ClassicContextMenuDoesNotApplyBeforeWindows11()
        {
            // On the older build the classic menu item is reported as a success marked not
            // applicable. Its key is never created and no restart output appears.
            using (Sandbox box = new Sandbox(Windows10))
            {
                string output;
                Assert.Equal(0, box.Run(out output, "--apply"));
                Assert.Contains("[成功] 资源管理器：Win10 经典右键菜单：不适用：", output);
                Assert.False(File.Exists(box.UserValuesFile(ClassicKey)));
                Assert.DoesNotContain("stand-in", output);
            }
        }

        [Fact]
        public void OtherPhraseFileFormatIsLeftUnchanged()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                // Without the mschxudp magic, IsSupportedFile is false and ReadRecords would
                // throw. Both --status and --apply still exit with 0 and leave the text untouched.
                File.WriteAllText(box.LexPath, "old format");
                string output;
                Assert.Equal(0, box.Run(out output, "--status"));
                Assert.Contains("快速输入当前时间：词库格式不支持", output);
                Assert.Equal(0, box.Run(out output, "--apply", "--no-restart"));
                Assert.Equal("old format", File.ReadAllText(box.LexPath));
            }
        }

        [Fact]
        public void FailedItemGivesExitCodeTwo()
        {
            using (Sandbox box = new Sandbox(Windows11))
            {
                // A folder where the phrase file belongs cannot be written.
                Directory.CreateDirectory(box.LexPath);
                string output;
                // File.Exists is false for a folder, so reading finds no records, and the failure
                // comes from File.WriteAllBytes. The run exits with 2, and the other items still
                // succeed.
                Assert.Equal(2, box.Run(out output, "--apply", "--no-restart"));
                Assert.Contains("[失败] 输入法：快速输入当前时间：失败：", output);
                Assert.Contains("[成功] 显示文件扩展名：成功。", output);
            }
        }

        /// <summary>
        /// The single entry uses candidate position 2, inside the 1 to 9 range that Validate
        /// accepts.
        /// </summary>
        internal static List<PhraseEntry> Phrases(string pinyin, string text)
        {
            List<PhraseEntry> entries = new List<PhraseEntry>();
            entries.Add(new PhraseEntry(pinyin, 2, text));
            return entries;
        }

        /// <summary>
        /// Sorting with ordinal order makes the comparison ignore the order of records in the file.
        /// For example, abc comes before sj, and sj before sjt.
        /// </summary>
        internal static string[] Pinyins(List<PhraseEntry> entries)
        {
            List<string> names = new List<string>();
            foreach (PhraseEntry entry in entries)
            {
                names.Add(entry.Pinyin);
            }
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        /// <summary>
        /// The output is split on \n and Trim drops a trailing \r. With no matching line it throws,
        /// and the message names the missing prefix.
        /// </summary>
        private static string LineValue(string output, string prefix)
        {
            foreach (string line in output.Split('\n'))
            {
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return line.Substring(prefix.Length).Trim();
                }
            }
            throw new InvalidOperationException("no line starts with " + prefix);
        }
    }
}
