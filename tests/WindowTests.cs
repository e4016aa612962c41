/*
 * The window jobs, through MainForm under Xvfb in this process. tests/run gives the process its
 * Windows stand-in (HOME, HKLM build number, the Microsoft Pinyin folder, stubs/ on PATH); the
 * app's own files land beside the test assembly, and each test starts without config.json,
 * backups or a phrase file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MyWinPref.Tests
{
    /// <summary>
    /// Each test opens a fresh window through Window.Run and checks what it recorded against the
    /// app's files.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// The title of one preference row. It is used as a key into Rows and in expected log
        /// lines.
        /// </summary>
        private const string Pinyin = "输入法：快速输入当前时间";

        /// <summary>
        /// xUnit runs this constructor before every test, so each test starts with no config,
        /// phrase file or backup folders.
        /// </summary>
        public WindowTests()
        {
            File.Delete(AppPaths.ConfigPath);
            File.Delete(AppPaths.LexPath);
            foreach (string backup in Directory.GetDirectories(AppPaths.BackupRoot))
            {
                Directory.Delete(backup, true);
            }
        }

        [Fact]
        public void OpensWithEnvironmentRowsAndLog()
        {
            Window seen = Window.Run(delegate(MainForm form) { });
            Assert.Contains(seen.Labels, delegate(string text) { return text.StartsWith("Windows 11", StringComparison.Ordinal) && text.Contains(" · "); });
            // The window is expected to show four preference rows.
            Assert.Equal(4, seen.Rows.Count);
            // With no phrase file, this row reports two missing entries.
            Assert.Contains("缺少 2 条", seen.Rows[Pinyin]);
            Assert.Contains("就绪。", seen.Log);
            // Opening the window alone writes config.json.
            Assert.True(File.Exists(AppPaths.ConfigPath));
        }

        [Fact]
        public void ApplySavesChoicesConfirmsAppliesAndRefreshes()
        {
            Window seen = Window.Run(delegate(MainForm form)
            {
                // Unchecking this row before applying checks two things: the choice is saved to
                // config, and the apply log reports the row as skipped.
                Window.Row(form, "显示文件扩展名").Check.Checked = false;
                Window.Click(form, "一键应用");
            });
            // The confirmation dialog is recorded by caption and answered Yes by the timer.
            Assert.Contains("确认应用", seen.Dialogs);
            Assert.False(AppConfig.Load(AppPaths.ConfigPath).tweaks.showFileExtensions);
            Assert.Contains("==== 应用结果 ====", seen.Log);
            Assert.Contains("[成功] 显示文件扩展名：未选中，跳过。", seen.Log);
            Assert.Contains("[成功] " + Pinyin + "：成功。", seen.Log);
            Assert.Contains("已配置", seen.Rows[Pinyin]);
            // Apply writes the same two entries the row reported missing.
            Assert.Equal(2, LexFile.ReadAll(AppPaths.LexPath).Count);
        }

        [Fact]
        public void PreviewShowsChangesAndWritesNothing()
        {
            Window seen = Window.Run(delegate(MainForm form)
            {
                Window.Click(form, "仅预览");
            });
            Assert.Contains("==== 预览（不会写入） ====", seen.Log);
            Assert.False(File.Exists(AppPaths.LexPath));
            Assert.Empty(Directory.GetDirectories(AppPaths.BackupRoot));
        }

        [Fact]
        public void RevertRestoresLatestBackupAndRefreshes()
        {
            Window seen = Window.Run(delegate(MainForm form)
            {
                // Apply runs first so that there is a backup for the revert to restore within the
                // same window.
                Window.Click(form, "一键应用");
                Window.Click(form, "撤销上次更改");
            });
            Assert.Contains("撤销上次更改", seen.Dialogs);
            Assert.Contains("==== 撤销结果 ====", seen.Log);
            Assert.Contains("已撤销最近的更改：", seen.Log);
            // The phrase file did not exist when apply took its backup, and the test expects
            // revert to remove it again.
            Assert.False(File.Exists(AppPaths.LexPath));
            Assert.Contains("缺少 2 条", seen.Rows[Pinyin]);
        }

        [Fact]
        public void OpenBackupFolderHandsItToExplorer()
        {
            // A recorder first on PATH runs the stand-in and keeps what it printed.
            string folder = Path.Combine(Path.GetTempPath(), "mywinpref-explorer-" + Guid.NewGuid().ToString("N"));
            string record = Path.Combine(folder, "record.txt");
            string recorder = Path.Combine(folder, "explorer.exe");
            Directory.CreateDirectory(folder);
            // Writes a shell script named explorer.exe that forwards its arguments to
            // stubs/explorer.exe and sends that program's output to record.txt.
            File.WriteAllText(recorder, "#!/bin/sh\n\"" + Path.Combine(Sandbox.RepoDir, "stubs", "explorer.exe") + "\" \"$@\" > \"" + record + "\"\n");
            Process.Start("chmod", "+x \"" + recorder + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending with the Unix ":" separator makes this script the first explorer.exe
            // found.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                Window.Run(delegate(MainForm form)
                {
                    Window.Click(form, "打开备份目录");
                });
                // The launched process can outlive the window, so this polls up to 50 × 100 ms = 5
                // s until the record contains "holds".
                for (int i = 0; i < 50 && !(File.Exists(record) && File.ReadAllText(record).Contains("holds")); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains("started with arguments: " + AppPaths.BackupRoot, File.ReadAllText(record));
            }
            finally
            {
                // PATH is restored and the folder removed even when the assertion fails, so later
                // tests see the normal PATH.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AboutShowsTheAboutBox()
        {
            Window seen = Window.Run(delegate(MainForm form)
            {
                Window.Click(form, "关于");
            });
            // Exactly one dialog must have appeared: the about box.
            Assert.Equal(new string[] { "关于 MyWinPref" }, seen.Dialogs.ToArray());
        }

        [Fact]
        public void ClosingSavesTheLogFile()
        {
            // Files already present are snapshotted, so only logs added by this run are counted;
            // Assert.Single requires exactly one.
            List<string> before = new List<string>(Directory.GetFiles(AppPaths.LogRoot));
            Window.Run(delegate(MainForm form) { });
            List<string> added = new List<string>();
            foreach (string file in Directory.GetFiles(AppPaths.LogRoot))
            {
                if (!before.Contains(file))
                {
                    added.Add(file);
                }
            }
            Assert.Contains("启动", File.ReadAllText(Assert.Single(added)));
        }
    }
}
