/*
 * Gathers facts about the running system once, in the constructor: build numbers and display
 * version from the registry, Windows 11 detection, administrator membership, and whether Microsoft
 * Pinyin's user lexicon file or folder exists. The read-only properties then turn these facts into
 * display text, with UserModeText and PinyinText each picking one of two fixed labels.
 */
using System;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace MyWinPref
{
    public class AppEnvironment
    {
        public int Build { get; private set; }
        public int UpdateBuildRevision { get; private set; }
        public bool IsWindows11 { get; private set; }
        public bool IsAdmin { get; private set; }
        public bool HasMicrosoftPinyin { get; private set; }
        public string DisplayVersion { get; private set; }
        public string LexPath { get { return AppPaths.LexPath; } }

        public string OsDisplay
        {
            get
            {
                string osName = IsWindows11 ? "Windows 11" : "Windows 10";
                string disp = String.IsNullOrEmpty(DisplayVersion) ? "" : (" " + DisplayVersion);
                // For example, Build 22000, UBR 5 and an empty DisplayVersion give "Windows 11
                // (build 22000.5)".
                return String.Format("{0}{1} (build {2}.{3})", osName, disp, Build, UpdateBuildRevision);
            }
        }

        public AppEnvironment()
        {
            Build = 0;
            UpdateBuildRevision = 0;
            DisplayVersion = "";
            ReadWindowsVersion();
            // Build stays 0 only when the registry key or its CurrentBuildNumber value could not
            // be read or parsed; Environment.OSVersion is the fallback.
            if (Build == 0)
            {
                Build = Environment.OSVersion.Version.Build;
            }
            // Builds 22000 and up count as Windows 11. Anything lower, including a fallback build,
            // is shown as Windows 10.
            IsWindows11 = Build >= 22000;
            IsAdmin = DetectAdmin();
            // Either the lexicon file or just its folder is enough to count the input method as
            // present.
            HasMicrosoftPinyin = File.Exists(AppPaths.LexPath) || Directory.Exists(AppPaths.LexDir);
        }

        private void ReadWindowsVersion()
        {
            try
            {
                // Every value is optional. A missing key or value keeps the constructor's default,
                // and any exception is swallowed.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (key == null)
                    {
                        return;
                    }
                    object bv = key.GetValue("CurrentBuildNumber", null);
                    int n;
                    if (bv != null && Int32.TryParse(Convert.ToString(bv), out n))
                    {
                        Build = n;
                    }
                    object ubr = key.GetValue("UBR", null);
                    if (ubr != null)
                    {
                        try { UpdateBuildRevision = Convert.ToInt32(ubr); } catch { }
                    }
                    object dv = key.GetValue("DisplayVersion", null);
                    if (dv != null)
                    {
                        DisplayVersion = Convert.ToString(dv);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the current token for the built-in Administrators role; any failure reports a
        /// standard user.
        /// </summary>
        private static bool DetectAdmin()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal p = new WindowsPrincipal(id);
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        public string UserModeText
        {
            get { return IsAdmin ? "管理员" : "标准用户"; }
        }

        public string PinyinText
        {
            get { return HasMicrosoftPinyin ? "微软拼音已检测" : "未检测到微软拼音"; }
        }
    }
}
