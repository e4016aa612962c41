/*
 * Reads the live state of four shell preferences (classic context menu, hidden files, file
 * extensions, input-method phrases) into PreferenceItem records, and uses them to drive a text
 * preview, an apply and an undo. Preview and Apply each call Inspect again, so every decision uses
 * the current registry and lexicon, not earlier results. Before any write, Apply snapshots the
 * registry values it may touch and creates a backup through BackupManager. It then writes each
 * pending item in its own try block, re-reads state to verify, and adds one result per item.
 * RevertLatest restores the newest backup and then restarts or notifies the shell.
 */
using System;
using System.Collections.Generic;

namespace MyWinPref
{
    public class PreferenceManager
    {
        /// <summary>
        /// Provides OS and input-method detection and the lexicon path; inspection, apply,
        /// verification and revert all read it.
        /// </summary>
        private readonly AppEnvironment _environment;
        private readonly Logger _log;

        public PreferenceManager(AppEnvironment environment, Logger log)
        {
            _environment = environment;
            _log = log;
        }

        public AppEnvironment Environment { get { return _environment; } }

        /// <summary>
        /// Always returns the same four items in this order. Later code looks items up by Id
        /// through FindItem, so the Id strings given to NewItem must match the ones used in Apply.
        /// </summary>
        public List<PreferenceItem> Inspect(AppConfig config)
        {
            var items = new List<PreferenceItem>();
            items.Add(InspectClassicContextMenu(config));
            items.Add(InspectShowHidden(config));
            items.Add(InspectFileExtensions(config));
            items.Add(InspectPinyin(config));
            return items;
        }

        private PreferenceItem InspectClassicContextMenu(AppConfig config)
        {
            var item = NewItem("classicContextMenu", "资源管理器：Win10 经典右键菜单",
                "Win11 右键菜单还原为 Win10 样式");
            item.Selected = config.tweaks.classicContextMenu;

            // Off Windows 11 the item becomes NotApplicable with Supported false. Preview and
            // Apply then skip it, and AddApplyResult reports it as successful.
            if (!_environment.IsWindows11)
            {
                item.Supported = false;
                item.State = TweakState.NotApplicable;
                item.StateText = "不适用（Win10 无需设置）";
                item.Detail = "仅 Windows 11 需要此设置。";
                return item;
            }

            item.Supported = true;
            // Each CLSID's InprocServer32 key must have an empty default value. The two checks map
            // to Applied (both), Partial (exactly one) or NotApplied (neither).
            bool legacyOk = RegistryHelper.HasEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidLegacy));
            bool kb5132061Ok = RegistryHelper.HasEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidKb5132061));

            if (legacyOk && kb5132061Ok)
            {
                item.State = TweakState.Applied;
                item.StateText = "已启用";
            }
            else if (legacyOk || kb5132061Ok)
            {
                item.State = TweakState.Partial;
                item.StateText = "部分启用";
            }
            else
            {
                item.State = TweakState.NotApplied;
                item.StateText = "未启用";
            }

            item.Detail = "写入两个 CLSID 键（兼容 KB5132061 前后），应用后需重启资源管理器。";
            return item;
        }

        private PreferenceItem InspectShowHidden(AppConfig config)
        {
            var item = NewItem("showHidden", "显示隐藏的项目和文件夹", "资源管理器显示隐藏文件");
            item.Selected = config.tweaks.showHidden;
            item.Supported = true;

            // A missing Hidden value reads as the fallback 2, so only an explicit 1 counts as
            // Applied; when ShowSuperHidden is configured, it must be 1 as well.
            int hidden = RegistryHelper.GetDword(RegistryHelper.AdvancedPath, "Hidden", 2);
            if (hidden == 1 && (!config.tweaks.showSuperHidden || RegistryHelper.GetDword(RegistryHelper.AdvancedPath, "ShowSuperHidden", 0) == 1))
            {
                item.State = TweakState.Applied;
                item.StateText = "已显示";
            }
            else
            {
                item.State = TweakState.NotApplied;
                item.StateText = "未显示";
            }
            item.Detail = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\Hidden = 1";
            return item;
        }

        private PreferenceItem InspectFileExtensions(AppConfig config)
        {
            var item = NewItem("showFileExtensions", "显示文件扩展名", "资源管理器显示已知文件类型的扩展名");
            item.Selected = config.tweaks.showFileExtensions;
            item.Supported = true;

            // A missing HideFileExt reads as the fallback 1 (extensions hidden), so only an
            // explicit 0 counts as Applied.
            int hideExt = RegistryHelper.GetDword(RegistryHelper.AdvancedPath, "HideFileExt", 1);
            if (hideExt == 0)
            {
                item.State = TweakState.Applied;
                item.StateText = "已显示";
            }
            else
            {
                item.State = TweakState.NotApplied;
                item.StateText = "未显示";
            }
            item.Detail = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\HideFileExt = 0";
            return item;
        }

        /// <summary>
        /// Three guards run in order: no valid phrases configured, input method not detected, then
        /// an existing lexicon in a format LexFile rejects. Each guard ends in NotApplicable, so
        /// Apply never writes the lexicon in those cases.
        /// </summary>
        private PreferenceItem InspectPinyin(AppConfig config)
        {
            var item = NewItem("pinyinPhrases", "输入法：快速输入当前时间",
                "微软拼音自定义短语，输入 sj / sjt 输出当前时间");
            item.Selected = config.tweaks.pinyinPhrases;

            // Passes false so repeated inspections do not log a warning for every invalid phrase;
            // Apply logs them once when it builds its own list.
            var desired = GetDesiredPhrases(config, false);
            if (desired.Count == 0)
            {
                item.Supported = false;
                item.State = TweakState.NotApplicable;
                item.StateText = "未配置短语";
                item.Detail = "config.json 中的 pinyinPhrases 为空或格式无效。";
                return item;
            }

            if (!_environment.HasMicrosoftPinyin)
            {
                item.Supported = false;
                item.State = TweakState.NotApplicable;
                item.StateText = "未检测到微软拼音";
                item.Detail = "需要先安装/启用微软拼音输入法。当前词库路径：" + _environment.LexPath;
                return item;
            }

            // Only an existing file in an unrecognized format blocks here. An absent file passes
            // this guard, and ReadAll below decides what happens.
            if (System.IO.File.Exists(_environment.LexPath) && !LexFile.IsSupportedFile(_environment.LexPath))
            {
                item.Supported = false;
                item.State = TweakState.NotApplicable;
                item.StateText = "词库格式不支持";
                item.Detail = "检测到非 mschxudp 格式，可能是 Win10 1607/1703 旧词库。为避免覆盖，工具不会修改它。";
                return item;
            }

            item.Supported = true;

            List<PhraseEntry> entries;
            int matched = 0;
            // A read failure sets the state to Unknown and puts the exception text in Detail;
            // Supported stays true.
            try
            {
                entries = LexFile.ReadAll(_environment.LexPath);
                foreach (var phrase in desired)
                {
                    if (ContainsPhrase(entries, phrase)) matched++;
                }
            }
            catch (Exception ex)
            {
                item.State = TweakState.Unknown;
                item.StateText = "读取失败";
                item.Detail = ex.Message;
                return item;
            }

            // Applied needs every desired phrase present and, in replace-all mode (mergePhrases
            // false), no extra entries. Example: 2 phrases desired, both matched, file holds 3
            // entries: with merging this is Applied; without merging it falls to Partial and shows
            // 2/2.
            if (matched == desired.Count && (config.mergePhrases || entries.Count == desired.Count))
            {
                item.State = TweakState.Applied;
                item.StateText = "已配置";
            }
            else if (matched > 0)
            {
                item.State = TweakState.Partial;
                item.StateText = "已配置 " + matched + "/" + desired.Count;
            }
            else
            {
                item.State = TweakState.NotApplied;
                item.StateText = "缺少 " + desired.Count + " 条";
            }

            item.Detail = BuildPhraseDetail(desired);
            if (!config.mergePhrases)
            {
                item.Detail += "\n全量替换模式：应用时会移除其他自定义短语。";
            }
            return item;
        }

        /// <summary>
        /// Builds one line per item: skipped, not applicable, already compliant, or to be changed.
        /// A to-be-changed line is followed by its indented Detail. A restart hint is added at the
        /// end when the classic menu would change. Nothing is written.
        /// </summary>
        public List<string> Preview(AppConfig config)
        {
            var lines = new List<string>();
            var items = Inspect(config);
            foreach (var item in items)
            {
                if (!item.Selected)
                {
                    lines.Add("[跳过] " + item.Title + "：未选中");
                    continue;
                }
                if (!item.Supported)
                {
                    lines.Add("[不适用] " + item.Title + "：" + item.StateText);
                    continue;
                }
                if (item.State == TweakState.Applied)
                {
                    lines.Add("[已符合] " + item.Title + "：无需修改");
                    continue;
                }
                lines.Add("[将修改] " + item.Title + "：" + item.StateText + " → 已配置");
                if (!string.IsNullOrEmpty(item.Detail)) lines.Add("         " + item.Detail);
            }

            if (AnySelectedNeedsExplorerRestart(config, items))
            {
                lines.Add("");
                lines.Add("提示：右键菜单需要重启资源管理器后生效。");
            }

            return lines;
        }

        /// <summary>
        /// With dryRun, it only reports what would change, with no backup and no writes. When
        /// nothing selected and supported is pending, it returns early, also with no backup.
        /// Otherwise it backs up, writes, verifies and restarts or notifies Explorer.
        /// </summary>
        public ApplyReport Apply(AppConfig config, bool dryRun, bool restartExplorer)
        {
            var report = new ApplyReport();
            var items = Inspect(config);

            // An item is pending when it is selected, supported and not yet Applied. The same test
            // decides Changed in the dry-run report.
            bool anyPending = false;
            foreach (var item in items)
            {
                if (item.Selected && item.Supported && item.State != TweakState.Applied)
                {
                    anyPending = true;
                    break;
                }
            }

            if (dryRun)
            {
                foreach (var item in items)
                {
                    var r = new ApplyItemResult { Title = item.Title, Success = true };
                    r.Changed = item.Selected && item.Supported && item.State != TweakState.Applied;
                    if (!item.Selected) r.Message = "未选中，跳过。";
                    else if (!item.Supported) r.Message = "不适用：" + item.StateText;
                    else if (item.State == TweakState.Applied) r.Message = "已符合，无需修改。";
                    else r.Message = "将应用：" + item.Detail;
                    report.Items.Add(r);
                }
                _log.Info("预览完成（未写入任何设置）。");
                return report;
            }

            if (!anyPending)
            {
                foreach (var item in items)
                {
                    var r = new ApplyItemResult { Title = item.Title, Success = true, Changed = false };
                    r.Message = item.Selected
                        ? (item.Supported ? "已符合，无需修改。" : "不适用：" + item.StateText)
                        : "未选中，跳过。";
                    report.Items.Add(r);
                }
                _log.Info("所有选中项均已是目标状态，无需修改。");
                return report;
            }

            // Snapshots and the backup are taken before the first write, so RevertLatest can bring
            // back the values as they were before this apply. The backup directory is kept on the
            // report.
            var snapshots = CaptureRegistrySnapshots(config);
            var pinyinPlan = FindItem(items, "pinyinPhrases");
            // True only when the phrase item will actually be written; this flag is passed to
            // BackupManager.Create.
            bool needBackup = pinyinPlan != null && pinyinPlan.Selected && pinyinPlan.Supported && pinyinPlan.State != TweakState.Applied;
            report.BackupDir = BackupManager.Create(_environment, snapshots, needBackup, _log);

            // One error string per item; AddApplyResult treats null or empty as "no exception".
            string classicError = "";
            string hiddenError = "";
            string extensionError = "";
            string pinyinError = "";

            bool classicChanged = false;
            bool hiddenChanged = false;
            bool extensionChanged = false;
            bool pinyinChanged = false;

            var classicItem = FindItem(items, "classicContextMenu");
            // Inspect always adds all four Ids, so these lookups return an item rather than null.
            if (classicItem.Selected && classicItem.Supported)
            {
                if (classicItem.State == TweakState.Applied)
                {
                    _log.Info("经典右键菜单已是目标状态，跳过。");
                }
                else
                {
                    try
                    {
                        // The two keys are written in sequence. If the second write throws, the
                        // first key stays written, classicChanged stays false and the error is
                        // reported.
                        RegistryHelper.SetEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidLegacy));
                        RegistryHelper.SetEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidKb5132061));
                        classicChanged = true;
                        _log.Info("已写入经典右键菜单 CLSID 键。");
                    }
                    catch (Exception ex)
                    {
                        classicError = ex.Message;
                        _log.Error("写入经典右键菜单失败：" + ex.Message);
                    }
                }
            }

            var hiddenItem = FindItem(items, "showHidden");
            if (hiddenItem.Selected && hiddenItem.Supported)
            {
                try
                {
                    if (hiddenItem.State != TweakState.Applied)
                    {
                        RegistryHelper.SetDword(RegistryHelper.AdvancedPath, "Hidden", 1);
                        hiddenChanged = true;
                    }
                    // ShowSuperHidden is written whenever configured, even if the item was
                    // already Applied. So hiddenChanged can be true for an item whose state was
                    // Applied.
                    if (config.tweaks.showSuperHidden)
                    {
                        RegistryHelper.SetDword(RegistryHelper.AdvancedPath, "ShowSuperHidden", 1);
                        hiddenChanged = true;
                    }
                    if (hiddenChanged) _log.Info("已设置显示隐藏项目。");
                }
                catch (Exception ex)
                {
                    hiddenError = ex.Message;
                    _log.Error("设置显示隐藏项目失败：" + ex.Message);
                }
            }

            var extItem = FindItem(items, "showFileExtensions");
            if (extItem.Selected && extItem.Supported)
            {
                try
                {
                    if (extItem.State != TweakState.Applied)
                    {
                        RegistryHelper.SetDword(RegistryHelper.AdvancedPath, "HideFileExt", 0);
                        extensionChanged = true;
                        _log.Info("已设置显示文件扩展名。");
                    }
                }
                catch (Exception ex)
                {
                    extensionError = ex.Message;
                    _log.Error("设置文件扩展名失败：" + ex.Message);
                }
            }

            var pinyinItem = FindItem(items, "pinyinPhrases");
            if (pinyinItem.Selected && pinyinItem.Supported)
            {
                // Passes true here, so invalid phrase entries in the config are logged once per
                // apply.
                var desired = GetDesiredPhrases(config, true);
                if (desired.Count > 0 && pinyinItem.State != TweakState.Applied)
                {
                    try
                    {
                        // Merge mode updates or inserts only the desired phrases and logs how many
                        // old records were replaced. Otherwise ReplaceAll rewrites the lexicon, so
                        // other custom phrases are removed.
                        if (config.mergePhrases)
                        {
                            int replaced = LexFile.Upsert(_environment.LexPath, desired);
                            _log.Info("已写入微软拼音短语，覆盖 " + replaced + " 条旧记录。");
                        }
                        else
                        {
                            LexFile.ReplaceAll(_environment.LexPath, desired);
                            _log.Info("已全量替换微软拼音短语（其他自定义短语已移除）。");
                        }
                        pinyinChanged = true;
                    }
                    catch (Exception ex)
                    {
                        pinyinError = ex.Message;
                        _log.Error("写入微软拼音短语失败：" + ex.Message);
                    }
                }
            }

            // Verification re-reads state after all writes, for every item whether or not it was
            // written. Results are added in the same fixed order as Inspect.
            AddApplyResult(report, classicItem, classicError, classicChanged, VerifyClassic());
            AddApplyResult(report, hiddenItem, hiddenError, hiddenChanged, VerifyHidden());
            AddApplyResult(report, extItem, extensionError, extensionChanged, VerifyExtensions());
            AddApplyResult(report, pinyinItem, pinyinError, pinyinChanged, VerifyPinyin(config));

            // Explorer is restarted only when the classic-menu keys were written and the caller
            // asked for a restart. In every other case only a shell change notification is sent,
            // with a warning if the menu keys still need a manual restart.
            if (classicChanged && restartExplorer)
            {
                report.ExplorerRestarted = ExplorerHelper.Restart(_log);
            }
            else
            {
                ExplorerHelper.NotifyShellChanged();
                if (classicChanged)
                {
                    _log.Warn("右键菜单已写入，但未重启资源管理器，需要手动重启后生效。");
                }
            }

            _log.Info("应用完成：" + report.ChangedCount + " 项有修改，" + (report.Success ? "全部成功。" : "存在失败项。"));
            return report;
        }

        /// <summary>
        /// Whether the classic-menu keys are in effect is checked before Restore runs. If they
        /// were, Explorer is restarted after restoring so the menu change takes effect; otherwise
        /// only a shell change notification is sent.
        /// </summary>
        public bool RevertLatest(out string message)
        {
            BackupData data;
            string dir;
            if (!BackupManager.TryLoadLatest(out data, out dir))
            {
                message = "没有找到可用的备份。";
                return false;
            }

            _log.Info("开始撤销备份：" + dir);
            bool classicWasInProc = _environment.IsWindows11 &&
                (RegistryHelper.HasEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidLegacy)) ||
                 RegistryHelper.HasEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidKb5132061)));

            bool ok = BackupManager.Restore(data, dir, _log);
            if (classicWasInProc)
            {
                ExplorerHelper.Restart(_log);
            }
            else
            {
                ExplorerHelper.NotifyShellChanged();
            }

            // The result and message both follow Restore's return value; a missing backup returns
            // false before anything is touched.
            message = ok ? "已撤销最近的更改：" + dir : "撤销完成，但有部分项目恢复失败，请查看日志。";
            return ok;
        }

        /// <summary>
        /// Items that are unselected or unsupported always count as successful. Otherwise success
        /// needs no error and a passing verification. The message is chosen by the first matching
        /// case, for example: written without an error but verification false gives Success false
        /// with the "written, but verification failed" message.
        /// </summary>
        private void AddApplyResult(ApplyReport report, PreferenceItem item, string error, bool changed, bool verified)
        {
            var r = new ApplyItemResult { Title = item.Title, Changed = changed };
            if (!item.Selected || !item.Supported)
            {
                r.Success = true;
            }
            else
            {
                r.Success = string.IsNullOrEmpty(error) && verified;
            }

            if (!item.Selected) r.Message = "未选中，跳过。";
            else if (!item.Supported) r.Message = "不适用：" + item.StateText;
            else if (!string.IsNullOrEmpty(error)) r.Message = "失败：" + error;
            else if (!changed) r.Message = "已符合，无需修改。";
            else if (!verified) r.Message = "已写入，但校验未通过，请查看日志。";
            else r.Message = "成功。";

            report.Items.Add(r);
        }

        /// <summary>
        /// The two CLSID defaults, Hidden and HideFileExt are captured whether or not their items
        /// are selected. ShowSuperHidden is captured only when configured, which is the only case
        /// in which Apply writes it.
        /// </summary>
        private List<RegistrySnapshot> CaptureRegistrySnapshots(AppConfig config)
        {
            var list = new List<RegistrySnapshot>();
            list.Add(RegistrySnapshot.Capture(RegistryHelper.InprocServer32(RegistryHelper.ClsidLegacy), "", RegistryHelper.ClsidLegacy));
            list.Add(RegistrySnapshot.Capture(RegistryHelper.InprocServer32(RegistryHelper.ClsidKb5132061), "", RegistryHelper.ClsidKb5132061));
            list.Add(RegistrySnapshot.Capture(RegistryHelper.AdvancedPath, "Hidden", ""));
            list.Add(RegistrySnapshot.Capture(RegistryHelper.AdvancedPath, "HideFileExt", ""));
            if (config.tweaks.showSuperHidden)
            {
                list.Add(RegistrySnapshot.Capture(RegistryHelper.AdvancedPath, "ShowSuperHidden", ""));
            }
            return list;
        }

        /// <summary>
        /// Returns true off Windows 11, which matches Inspect marking the item NotApplicable there.
        /// </summary>
        private bool VerifyClassic()
        {
            if (!_environment.IsWindows11) return true;
            return RegistryHelper.HasEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidLegacy)) &&
                   RegistryHelper.HasEmptyDefault(RegistryHelper.InprocServer32(RegistryHelper.ClsidKb5132061));
        }

        private bool VerifyHidden()
        {
            return RegistryHelper.GetDword(RegistryHelper.AdvancedPath, "Hidden", 2) == 1;
        }

        private bool VerifyExtensions()
        {
            return RegistryHelper.GetDword(RegistryHelper.AdvancedPath, "HideFileExt", 1) == 0;
        }

        /// <summary>
        /// Uses the same rule as Inspect's Applied state: no configured phrases counts as verified,
        /// and a read failure counts as not verified.
        /// </summary>
        private bool VerifyPinyin(AppConfig config)
        {
            var desired = GetDesiredPhrases(config, false);
            if (desired.Count == 0) return true;
            List<PhraseEntry> entries;
            try
            {
                entries = LexFile.ReadAll(_environment.LexPath);
            }
            catch
            {
                return false;
            }

            foreach (var phrase in desired)
            {
                if (!ContainsPhrase(entries, phrase)) return false;
            }

            if (!config.mergePhrases && entries.Count != desired.Count) return false;
            return true;
        }

        /// <summary>
        /// Only the classic menu item triggers the restart hint, and only when it is selected,
        /// supported and not yet Applied.
        /// </summary>
        private bool AnySelectedNeedsExplorerRestart(AppConfig config, List<PreferenceItem> items)
        {
            var classic = FindItem(items, "classicContextMenu");
            return classic != null && classic.Selected && classic.Supported && classic.State != TweakState.Applied;
        }

        /// <summary>
        /// Trims each shortcut, treats null text as empty, and drops entries that LexFile.Validate
        /// rejects (logged only when logSkipped is true). Shortcuts are de-duplicated
        /// case-insensitively, and the later entry wins: "sj" followed by "SJ" leaves one entry,
        /// the "SJ" one. The result is sorted by pinyin with ordinal comparison.
        /// </summary>
        private List<PhraseEntry> GetDesiredPhrases(AppConfig config, bool logSkipped)
        {
            var map = new Dictionary<string, PhraseEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var phrase in config.pinyinPhrases)
            {
                if (phrase == null) continue;
                var pinyin = phrase.shortcut == null ? "" : phrase.shortcut.Trim();
                var text = phrase.text == null ? "" : phrase.text;
                var entry = new PhraseEntry(pinyin, phrase.position, text);
                try
                {
                    LexFile.Validate(entry);
                    map[pinyin] = entry;
                }
                catch (Exception ex)
                {
                    if (logSkipped) _log.Warn("跳过无效短语配置：" + ex.Message);
                }
            }

            var list = new List<PhraseEntry>();
            foreach (var entry in map.Values) list.Add(entry);
            list.Sort(delegate(PhraseEntry a, PhraseEntry b) { return string.Compare(a.Pinyin, b.Pinyin, StringComparison.Ordinal); });
            return list;
        }

        /// <summary>
        /// A stored entry matches when the pinyin is equal ignoring case, the position index is
        /// equal, and the text is equal case-sensitively. It is a linear scan of the lexicon
        /// entries.
        /// </summary>
        private static bool ContainsPhrase(List<PhraseEntry> entries, PhraseEntry desired)
        {
            foreach (var entry in entries)
            {
                if (string.Equals(entry.Pinyin, desired.Pinyin, StringComparison.OrdinalIgnoreCase) &&
                    entry.Index == desired.Index &&
                    string.Equals(entry.Text, desired.Text, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Produces one "pinyin → text" line per phrase joined with newlines; PreferenceRow counts
        /// these newlines to size its detail label.
        /// </summary>
        private static string BuildPhraseDetail(List<PhraseEntry> phrases)
        {
            var lines = new List<string>();
            foreach (var phrase in phrases)
            {
                lines.Add(phrase.Pinyin + "  →  " + phrase.Text);
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Unknown is only the starting state; every path in the Inspect methods overwrites it.
        /// </summary>
        private static PreferenceItem NewItem(string id, string title, string description)
        {
            return new PreferenceItem
            {
                Id = id,
                Title = title,
                Description = description,
                State = TweakState.Unknown
            };
        }

        /// <summary>
        /// Linear search with exact, case-sensitive Id comparison; returns null when no item has
        /// that Id.
        /// </summary>
        private static PreferenceItem FindItem(List<PreferenceItem> items, string id)
        {
            foreach (var item in items)
            {
                if (item.Id == id) return item;
            }
            return null;
        }
    }
}
