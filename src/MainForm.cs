/*
 * Builds the main window and routes each button to the preference manager. The header shows an
 * environment summary, a scrolling column holds one row per preference item, and the bottom panel
 * holds the buttons and a read-only log box. The environment, config, logger and manager are
 * created only in the Load handler. RefreshStatus rebinds the rows from
 * `_manager.Inspect(_config)`. Apply and Preview first copy the checkbox states into `_config` and
 * save it. Apply and Revert then refresh the rows so they show the new state. The logger is saved
 * when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MyWinPref
{
    public class MainForm : Form
    {
        /// <summary>
        /// These four are null until MainFormLoad runs, so RefreshStatus and MainFormClosing check
        /// for null before using them.
        /// </summary>
        private AppEnvironment _environment;
        private AppConfig _config;
        private Logger _logger;
        private PreferenceManager _manager;

        /// <summary>
        /// Rows are keyed by item Id. A row is created the first time an Id appears and reused
        /// after that, so repeated refreshes rebind existing rows instead of adding duplicates.
        /// CollectConfigFromUi finds rows by these same Id strings.
        /// </summary>
        private readonly Dictionary<string, PreferenceRow> _rows = new Dictionary<string, PreferenceRow>();
        private Label _environmentLabel;
        private FlowLayoutPanel _rowsPanel;
        private TextBox _logBox;

        public MainForm()
        {
            ApplyApplicationIcon();
            InitializeUi();
            Load += MainFormLoad;
            FormClosing += MainFormClosing;
        }

        /// <summary>
        /// Tries the icon embedded as a manifest resource first, and the early return skips the
        /// fallback when it loads. If the resource stream is null or loading throws, it falls back
        /// to the icon associated with the executable. If that also fails, the form keeps its
        /// default icon.
        /// </summary>
        private void ApplyApplicationIcon()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MyWinPref.app.ico"))
                {
                    if (stream != null)
                    {
                        Icon = new Icon(stream);
                        return;
                    }
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // ignore
            }
        }

        private void InitializeUi()
        {
            Text = "MyWinPref - Windows 个人偏好";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 650);
            MinimumSize = new Size(720, 560);
            BackColor = Color.White;
            // With scaling off, all the pixel sizes and positions below are used as written and
            // are not rescaled for the font or DPI.
            AutoScaleMode = AutoScaleMode.None;

            try
            {
                // If creating this font throws, the form keeps its inherited default font. The
                // title font below is built from whichever family ends up set here.
                Font = new Font("Microsoft YaHei UI", 9F);
            }
            catch
            {
                // keep default
            }

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 84;
            header.BackColor = Color.White;
            header.Padding = new Padding(18, 12, 18, 8);

            Label title = new Label();
            title.Text = "MyWinPref";
            title.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(18, 12);

            Label subtitle = new Label();
            subtitle.Text = "一键恢复我的 Windows 个人偏好";
            subtitle.ForeColor = Color.FromArgb(110, 110, 110);
            subtitle.AutoSize = true;
            subtitle.Location = new Point(20, 48);

            _environmentLabel = new Label();
            _environmentLabel.AutoSize = false;
            _environmentLabel.AutoEllipsis = true;
            _environmentLabel.Width = 470;
            _environmentLabel.Height = 24;
            _environmentLabel.TextAlign = ContentAlignment.MiddleRight;
            _environmentLabel.ForeColor = Color.FromArgb(80, 80, 80);
            _environmentLabel.Location = new Point(280, 14);

            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            header.Controls.Add(_environmentLabel);
            // Keeps the environment label 30 pixels from the header's right edge but never left of
            // x=240, so it does not slide over the title. For example, a header width of 780 gives
            // 780-470-30=280, while 700 gives 200, which is clamped to 240.
            header.Resize += delegate
            {
                _environmentLabel.Left = Math.Max(240, header.Width - _environmentLabel.Width - 30);
            };

            _rowsPanel = new FlowLayoutPanel();
            _rowsPanel.Dock = DockStyle.Fill;
            _rowsPanel.FlowDirection = FlowDirection.TopDown;
            _rowsPanel.WrapContents = false;
            _rowsPanel.AutoScroll = true;
            _rowsPanel.BackColor = Color.FromArgb(250, 250, 250);
            _rowsPanel.Padding = new Padding(12, 10, 12, 10);
            // A top-down FlowLayoutPanel does not stretch its children, so rows are resized by
            // hand whenever the panel's size changes.
            _rowsPanel.SizeChanged += delegate
            {
                UpdateRowWidths();
            };

            Panel bottomPanel = new Panel();
            bottomPanel.Dock = DockStyle.Bottom;
            bottomPanel.Height = 196;
            bottomPanel.BackColor = Color.White;
            bottomPanel.Padding = new Padding(14, 8, 14, 12);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Top;
            buttons.Height = 50;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.WrapContents = false;

            Button applyButton = MakeButton("一键应用", 96);
            applyButton.BackColor = Color.FromArgb(0, 120, 212);
            applyButton.ForeColor = Color.White;
            applyButton.FlatAppearance.BorderSize = 0;
            applyButton.Click += ApplyClicked;

            Button previewButton = MakeButton("仅预览", 86);
            previewButton.Click += PreviewClicked;

            Button revertButton = MakeButton("撤销上次更改", 112);
            revertButton.Click += RevertClicked;

            Button backupButton = MakeButton("打开备份目录", 112);
            backupButton.Click += OpenBackupClicked;

            Button aboutButton = MakeButton("关于", 72);
            aboutButton.Click += AboutClicked;

            buttons.Controls.Add(applyButton);
            buttons.Controls.Add(previewButton);
            buttons.Controls.Add(revertButton);
            buttons.Controls.Add(backupButton);
            buttons.Controls.Add(aboutButton);

            _logBox = new TextBox();
            _logBox.Dock = DockStyle.Fill;
            _logBox.Multiline = true;
            _logBox.ReadOnly = true;
            _logBox.ScrollBars = ScrollBars.Vertical;
            _logBox.BackColor = Color.FromArgb(32, 32, 32);
            _logBox.ForeColor = Color.Gainsboro;
            _logBox.BorderStyle = BorderStyle.FixedSingle;
            try
            {
                _logBox.Font = new Font("Consolas", 8.5F);
            }
            catch
            {
                _logBox.Font = new Font(FontFamily.GenericMonospace, 8.5F);
            }

            // Docking is laid out from the last-added control backwards. Because of that, the
            // buttons strip takes the top 50 pixels first and the log box fills what remains of
            // the bottom panel.
            bottomPanel.Controls.Add(_logBox);
            bottomPanel.Controls.Add(buttons);

            // Header and bottom panel are added after the rows panel so they dock first, and the
            // Fill-docked rows panel takes only the space left between them. Changing this order
            // would let the rows panel cover them.
            Controls.Add(_rowsPanel);
            Controls.Add(bottomPanel);
            Controls.Add(header);
        }

        private static Button MakeButton(string text, int width)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 34;
            button.Margin = new Padding(0, 4, 8, 4);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            button.UseVisualStyleBackColor = true;
            return button;
        }

        /// <summary>
        /// Order matters here: the manager needs the environment and logger built first.
        /// RefreshStatus returns early unless `_manager` is set, so it must come last.
        /// </summary>
        private void MainFormLoad(object sender, EventArgs e)
        {
            _environment = new AppEnvironment();
            _config = AppConfig.Load(AppPaths.ConfigPath);
            _logger = new Logger(AppPaths.LogRoot);
            _manager = new PreferenceManager(_environment, _logger);

            _logger.Info("MyWinPref " + BackupManager.GetAppVersion() + " 启动");
            _logger.Info("系统：" + _environment.OsDisplay);
            _logger.Info("配置：" + AppPaths.ConfigPath);
            _logger.Info("词库：" + _environment.LexPath);

            RefreshStatus();
            AppendLog("就绪。点击“仅预览”可以先查看会修改什么，不会写入任何设置。");
            AppendLog("配置文件：" + AppPaths.ConfigPath);
        }

        /// <summary>
        /// Writes the collected log out on close. The null check covers a form that closes before
        /// Load created the logger.
        /// </summary>
        private void MainFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_logger != null)
            {
                _logger.Save();
            }
        }

        /// <summary>
        /// Asks the manager to inspect the current config, then creates a row for each Id not yet
        /// seen and binds every returned item to its row. The header text is rebuilt from the
        /// environment each time.
        /// </summary>
        private void RefreshStatus()
        {
            if (_manager == null) return;
            List<PreferenceItem> items = _manager.Inspect(_config);
            foreach (PreferenceItem item in items)
            {
                PreferenceRow row;
                if (!_rows.TryGetValue(item.Id, out row))
                {
                    row = new PreferenceRow();
                    // This starting width is only provisional: UpdateRowWidths at the end of the
                    // method overwrites it with the panel width minus 28.
                    row.Width = Math.Max(300, _rowsPanel.ClientSize.Width - 30);
                    _rows[item.Id] = row;
                    _rowsPanel.Controls.Add(row);
                }
                row.Bind(item);
            }

            _environmentLabel.Text = string.Format(
                "{0} · {1} · {2}",
                _environment.OsDisplay,
                _environment.UserModeText,
                _environment.PinyinText);
            UpdateRowWidths();
        }

        private void UpdateRowWidths()
        {
            if (_rowsPanel == null) return;
            // Fits rows to the panel's client width with a floor of 300. For example, a client
            // width of 760 gives 732, and 250 gives 300, which lets the panel scroll.
            int width = Math.Max(300, _rowsPanel.ClientSize.Width - 28);
            foreach (PreferenceRow row in _rows.Values)
            {
                row.Width = width;
            }
        }

        /// <summary>
        /// Copies each known row's checkbox into the matching tweaks field, using fixed Ids. A
        /// missing row leaves that field as it was. The config is then saved to disk, so even
        /// Preview persists the current choices.
        /// </summary>
        private void CollectConfigFromUi()
        {
            if (_config == null) return;
            PreferenceRow row;
            if (_rows.TryGetValue("classicContextMenu", out row)) _config.tweaks.classicContextMenu = row.Check.Checked;
            if (_rows.TryGetValue("showHidden", out row)) _config.tweaks.showHidden = row.Check.Checked;
            if (_rows.TryGetValue("showFileExtensions", out row)) _config.tweaks.showFileExtensions = row.Check.Checked;
            if (_rows.TryGetValue("pinyinPhrases", out row)) _config.tweaks.pinyinPhrases = row.Check.Checked;
            _config.Save(AppPaths.ConfigPath);
        }

        private void ApplyClicked(object sender, EventArgs e)
        {
            try
            {
                CollectConfigFromUi();
                // Inspects again after collecting, so the count and the context-menu check reflect
                // the checkboxes just read rather than the last refresh.
                List<PreferenceItem> items = _manager.Inspect(_config);
                int selectedCount = 0;
                bool hasContextMenu = false;
                foreach (PreferenceItem item in items)
                {
                    if (item.Selected && item.Supported)
                    {
                        selectedCount++;
                        // Only a selected, supported context-menu item that is not already Applied
                        // triggers the restart path. Re-applying an already applied context-menu
                        // tweak does not prompt about Explorer.
                        if (item.Id == "classicContextMenu" && item.State != TweakState.Applied)
                        {
                            hasContextMenu = true;
                        }
                    }
                }

                if (selectedCount == 0)
                {
                    MessageBox.Show(this, "没有可应用的选中项。", "MyWinPref", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Restart is on unless the config value is exactly "never" (case-sensitive). For
                // example, with a pending context-menu change and restartExplorer "never", restart
                // is false and the manual-restart prompt is shown.
                bool restart = hasContextMenu && _config.restartExplorer != "never";
                string prompt = "将应用选中的 " + selectedCount + " 项设置。";
                if (hasContextMenu && restart)
                {
                    prompt += Environment.NewLine + Environment.NewLine + "右键菜单需要重启资源管理器后生效。任务栏会短暂消失，未保存的资源管理器窗口可能关闭。" +
                        Environment.NewLine + Environment.NewLine + "是否继续？";
                }
                else if (hasContextMenu)
                {
                    prompt += Environment.NewLine + Environment.NewLine + "配置为不自动重启资源管理器。右键菜单需要你稍后手动重启资源管理器或注销后才会生效。" +
                        Environment.NewLine + Environment.NewLine + "是否继续？";
                }
                else
                {
                    prompt += Environment.NewLine + Environment.NewLine + "是否继续？";
                }

                DialogResult confirm = MessageBox.Show(this, prompt, "确认应用", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;

                // The finally block restores the cursor even if Apply throws. The exception then
                // reaches the outer catch, which logs and shows it, and RefreshStatus is skipped.
                Cursor old = Cursor;
                Cursor = Cursors.WaitCursor;
                try
                {
                    ApplyReport report = _manager.Apply(_config, false, restart);
                    ShowApplyReport(report);
                }
                finally
                {
                    Cursor = old;
                }
                RefreshStatus();
            }
            catch (Exception ex)
            {
                AppendLog("应用失败：" + ex.Message);
                MessageBox.Show(this, "应用失败：" + ex.Message, "MyWinPref", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes one line per item result to the log. The backup directory is shown only when
        /// non-empty. A warning box appears when any item failed, and an empty report counts as
        /// success.
        /// </summary>
        private void ShowApplyReport(ApplyReport report)
        {
            AppendLog("");
            AppendLog("==== 应用结果 ====");
            foreach (ApplyItemResult item in report.Items)
            {
                AppendLog((item.Success ? "[成功] " : "[失败] ") + item.Title + "：" + item.Message);
            }
            if (!string.IsNullOrEmpty(report.BackupDir))
            {
                AppendLog("备份：" + report.BackupDir);
            }
            if (report.ExplorerRestarted)
            {
                AppendLog("资源管理器已重启。");
            }
            if (!report.Success)
            {
                MessageBox.Show(this, "部分项目未成功，请查看下方日志。", "MyWinPref", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Saves the config via CollectConfigFromUi and then logs the manager's preview lines.
        /// Failures are only logged, with no dialog, unlike Apply and Revert.
        /// </summary>
        private void PreviewClicked(object sender, EventArgs e)
        {
            try
            {
                CollectConfigFromUi();
                List<string> lines = _manager.Preview(_config);
                AppendLog("");
                AppendLog("==== 预览（不会写入） ====");
                foreach (string line in lines)
                {
                    AppendLog(line);
                }
            }
            catch (Exception ex)
            {
                AppendLog("预览失败：" + ex.Message);
            }
        }

        private void RevertClicked(object sender, EventArgs e)
        {
            DialogResult confirm = MessageBox.Show(this,
                "将恢复最近一次应用前的注册表值和输入法词库。" + Environment.NewLine +
                "是否继续？",
                "撤销上次更改", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            try
            {
                Cursor old = Cursor;
                Cursor = Cursors.WaitCursor;
                try
                {
                    string message;
                    // The returned flag only chooses the message box icon; the manager's message
                    // text is logged and shown either way.
                    bool ok = _manager.RevertLatest(out message);
                    AppendLog("");
                    AppendLog("==== 撤销结果 ====");
                    AppendLog(message);
                    MessageBox.Show(this, message, "MyWinPref", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                finally
                {
                    Cursor = old;
                }
                // Refreshes so rows show the restored state. It is skipped when RevertLatest
                // throws, because control jumps to the catch.
                RefreshStatus();
            }
            catch (Exception ex)
            {
                AppendLog("撤销失败：" + ex.Message);
                MessageBox.Show(this, "撤销失败：" + ex.Message, "MyWinPref", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenBackupClicked(object sender, EventArgs e)
        {
            try
            {
                // Opens the backup root in Explorer. A failure to start the process is only
                // written to the log.
                Process.Start("explorer.exe", AppPaths.BackupRoot);
            }
            catch (Exception ex)
            {
                AppendLog("打开备份目录失败：" + ex.Message);
            }
        }

        private void AboutClicked(object sender, EventArgs e)
        {
            // Reads `_environment.OsDisplay`, which is set in MainFormLoad.
            string version = BackupManager.GetAppVersion();
            string text = "MyWinPref " + version + Environment.NewLine +
                Environment.NewLine +
                "一键恢复 Windows 个人偏好：" + Environment.NewLine +
                "· Win11 经典右键菜单" + Environment.NewLine +
                "· 显示隐藏项目" + Environment.NewLine +
                "· 显示文件扩展名" + Environment.NewLine +
                "· 微软拼音快速输入当前时间" + Environment.NewLine +
                Environment.NewLine +
                "当前系统：" + _environment.OsDisplay + Environment.NewLine +
                "配置文件：" + AppPaths.ConfigPath + Environment.NewLine +
                Environment.NewLine +
                "说明：右键菜单属于非官方注册表 tweak，Windows 更新后可能失效。";
            MessageBox.Show(this, text, "关于 MyWinPref", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The null check covers calls made before InitializeUi creates the box. Moving the caret
        /// to the end and scrolling keeps the newest line in view.
        /// </summary>
        private void AppendLog(string text)
        {
            if (_logBox == null) return;
            _logBox.AppendText(text + Environment.NewLine);
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.ScrollToCaret();
        }
    }
}
