/*
 * Records the state before a change so it can be undone. Create makes a fresh timestamped folder
 * under the backup root, optionally copies the Pinyin lexicon into it, and writes backup.json
 * listing the registry snapshots it was handed. TryLoadLatest finds the newest folder whose
 * backup.json parses. Restore replays that backup's registry snapshots and then restores, deletes
 * or leaves the lexicon according to the two lexicon flags. It keeps going after individual
 * failures and reports overall success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MyWinPref
{
    public class BackupData
    {
        public string CreatedAt { get; set; }
        public string AppVersion { get; set; }
        public string OsVersion { get; set; }
        /// <summary>
        /// LexManaged says whether this backup took responsibility for the lexicon. LexExisted only
        /// matters when LexManaged is true, and says whether there was a file to copy.
        /// </summary>
        public bool LexExisted { get; set; }
        public bool LexManaged { get; set; }
        public string LexBackupFile { get; set; }
        public List<RegistrySnapshot> Registry { get; set; }

        public BackupData()
        {
            CreatedAt = "";
            AppVersion = "";
            OsVersion = "";
            LexExisted = false;
            LexManaged = false;
            LexBackupFile = "";
            Registry = new List<RegistrySnapshot>();
        }
    }

    public static class BackupManager
    {
        public const string BackupJsonName = "backup.json";
        public const string LexBackupName = "ChsPinyinEUDPv1.lex";

        /// <summary>
        /// backupLex must be true whenever the caller will modify the lexicon; otherwise Restore
        /// skips the lexicon. A null snapshot list is stored as an empty list.
        /// </summary>
        public static string Create(AppEnvironment environment, List<RegistrySnapshot> registrySnapshots, bool backupLex, Logger log)
        {
            string folder = NewFolderPath();
            Directory.CreateDirectory(folder);
            BackupData data = new BackupData();
            data.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            data.AppVersion = GetAppVersion();
            data.OsVersion = environment.OsDisplay;
            data.Registry = registrySnapshots == null ? new List<RegistrySnapshot>() : registrySnapshots;
            data.LexManaged = backupLex;
            if (backupLex)
            {
                data.LexExisted = File.Exists(AppPaths.LexPath);
                if (data.LexExisted)
                {
                    try
                    {
                        // The copy happens before backup.json is written. If it throws, the folder
                        // is left without backup.json, and TryLoadLatest will pass over it.
                        File.Copy(AppPaths.LexPath, Path.Combine(folder, LexBackupName), true);
                        data.LexBackupFile = LexBackupName;
                        log.Info("已备份输入法词库：" + AppPaths.LexPath);
                    }
                    catch (Exception ex)
                    {
                        // Do not modify the lex when its backup fails.
                        throw new IOException("备份输入法词库失败，已停止应用以避免无法撤销：" + ex.Message, ex);
                    }
                }
            }
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = ser.Serialize(data);
            File.WriteAllText(Path.Combine(folder, BackupJsonName), json, new UTF8Encoding(false));
            log.Info("备份目录：" + folder);
            return folder;
        }

        /// <summary>
        /// Names the folder with a timestamp to the second. A second backup within the same second
        /// gets -1 appended, then -2, and so on. The folder is only named here; Create makes it.
        /// </summary>
        private static string NewFolderPath()
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string folder = Path.Combine(AppPaths.BackupRoot, stamp);
            int i = 1;
            while (Directory.Exists(folder))
            {
                folder = Path.Combine(AppPaths.BackupRoot, stamp + "-" + i);
                i++;
            }
            return folder;
        }

        public static bool TryLoadLatest(out BackupData data, out string folder)
        {
            data = null;
            folder = null;
            try
            {
                if (!Directory.Exists(AppPaths.BackupRoot))
                {
                    return false;
                }
                string[] dirs = Directory.GetDirectories(AppPaths.BackupRoot);
                // The fixed-width timestamp names sort in creation order, and a suffixed name
                // sorts after its base name, so reversing the array puts the newest first.
                Array.Sort(dirs);
                Array.Reverse(dirs);
                foreach (string d in dirs)
                {
                    string jsonPath = Path.Combine(d, BackupJsonName);
                    // Folders without a readable backup.json, such as one left by a failed lexicon
                    // copy, are skipped in favor of older ones.
                    if (File.Exists(jsonPath))
                    {
                        try
                        {
                            string json = File.ReadAllText(jsonPath, new UTF8Encoding(false));
                            JavaScriptSerializer ser = new JavaScriptSerializer();
                            BackupData bd = ser.Deserialize<BackupData>(json);
                            if (bd == null)
                            {
                                continue;
                            }
                            // Guards against an explicit null in the JSON; a missing Registry key
                            // already keeps the constructor's empty list.
                            if (bd.Registry == null)
                            {
                                bd.Registry = new List<RegistrySnapshot>();
                            }
                            data = bd;
                            folder = d;
                            return true;
                        }
                        catch
                        {
                            // try next directory
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Every step is attempted even after a failure, and snapshots are replayed in stored
        /// order. The method returns false if any snapshot or the lexicon step failed.
        /// </summary>
        public static bool Restore(BackupData data, string folder, Logger log)
        {
            bool ok = true;
            foreach (RegistrySnapshot snap in data.Registry)
            {
                try
                {
                    snap.Restore(log);
                }
                catch (Exception ex)
                {
                    ok = false;
                    log.Error("恢复注册表快照失败：" + snap.Describe() + "：" + ex.Message);
                }
            }
            try
            {
                if (!data.LexManaged)
                {
                    log.Info("本次备份未包含词库更改，跳过词库恢复。");
                }
                else if (data.LexExisted)
                {
                    // An empty LexBackupFile falls back to the standard lexicon file name.
                    string src = Path.Combine(folder, String.IsNullOrEmpty(data.LexBackupFile) ? LexBackupName : data.LexBackupFile);
                    if (File.Exists(src))
                    {
                        Directory.CreateDirectory(AppPaths.LexDir);
                        File.Copy(src, AppPaths.LexPath, true);
                        log.Info("已恢复输入法词库：" + AppPaths.LexPath);
                    }
                    else
                    {
                        ok = false;
                        log.Warn("备份中缺少输入法词库文件：" + src);
                    }
                }
                else
                {
                    // No lexicon existed at backup time, so a lexicon present now is treated as
                    // created by the tool and is removed.
                    if (File.Exists(AppPaths.LexPath))
                    {
                        File.Delete(AppPaths.LexPath);
                        log.Info("已删除工具创建的输入法词库：" + AppPaths.LexPath);
                    }
                }
            }
            catch (Exception ex)
            {
                ok = false;
                log.Error("恢复输入法词库失败：" + ex.Message);
            }
            return ok;
        }

        /// <summary>
        /// Falls back to a fixed version string if the assembly version cannot be read.
        /// </summary>
        public static string GetAppVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch
            {
                return "1.0.0.0";
            }
        }
    }
}
