/*
 * Holds the app's JSON settings: tweak switches, a list of input-method phrases, a phrase-merge
 * flag and an Explorer restart mode. Load reads the file with JavaScriptSerializer and falls back
 * to built-in defaults when the file is missing or unreadable. It then runs Normalize, so later
 * code can rely on non-null members and in-range values. Save writes the same shape back as UTF-8
 * without a byte-order mark, creating the folder first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MyWinPref
{
    /// <summary>
    /// Tweak switches. A fresh instance turns every tweak on except showSuperHidden. These defaults
    /// also fill any key absent from the JSON, because the serializer starts from this constructor
    /// and only sets the keys it finds.
    /// </summary>
    public class TweakConfig
    {
        public bool classicContextMenu { get; set; }
        public bool showHidden { get; set; }
        public bool showFileExtensions { get; set; }
        public bool showSuperHidden { get; set; }
        public bool pinyinPhrases { get; set; }

        public TweakConfig()
        {
            classicContextMenu = true;
            showHidden = true;
            showFileExtensions = true;
            showSuperHidden = false;
            pinyinPhrases = true;
        }
    }

    /// <summary>
    /// One custom phrase. Normalize keeps position within 1 to 9 and drops any entry whose shortcut
    /// is null or empty.
    /// </summary>
    public class PhraseConfig
    {
        public string shortcut { get; set; }
        public int position { get; set; }
        public string text { get; set; }

        public PhraseConfig()
        {
            shortcut = "";
            position = 1;
            text = "";
        }

        public PhraseConfig(string shortcut, int position, string text)
        {
            this.shortcut = shortcut;
            this.position = position;
            this.text = text;
        }
    }

    public class AppConfig
    {
        public int version { get; set; }
        public string profileName { get; set; }
        public TweakConfig tweaks { get; set; }
        public List<PhraseConfig> pinyinPhrases { get; set; }
        public bool mergePhrases { get; set; }
        /// <summary>
        /// Normalize accepts only "ask", "always" or "never"; any other value, including null,
        /// becomes "ask".
        /// </summary>
        public string restartExplorer { get; set; }

        public AppConfig()
        {
            version = 1;
            profileName = "default";
            tweaks = new TweakConfig();
            pinyinPhrases = new List<PhraseConfig>();
            mergePhrases = true;
            restartExplorer = "ask";
        }

        /// <summary>
        /// Same as the constructor, plus two sample phrases with shortcuts sj and sjt, both at
        /// position 1.
        /// </summary>
        public static AppConfig CreateDefault()
        {
            AppConfig d = new AppConfig();
            d.pinyinPhrases.Add(new PhraseConfig("sj", 1, "%yyyy%-%MM%-%dd% %HH%:%mm%:%ss%"));
            d.pinyinPhrases.Add(new PhraseConfig("sjt", 1, "%yyyy%%MM%%dd%_%HH%%mm%%ss%"));
            return d;
        }

        public static AppConfig Load(string path)
        {
            // A missing file is seeded with defaults and written out, so the next run reads it
            // back. Save swallows errors, so the defaults are returned even when writing fails.
            if (!File.Exists(path))
            {
                AppConfig def = CreateDefault();
                def.Save(path);
                return def;
            }
            try
            {
                string json = File.ReadAllText(path, new UTF8Encoding(false));
                JavaScriptSerializer ser = new JavaScriptSerializer();
                AppConfig cfg = ser.Deserialize<AppConfig>(json);
                if (cfg == null)
                {
                    // A JSON literal null yields defaults without saving, so the file on disk is
                    // left as it is.
                    return CreateDefault();
                }
                cfg.Normalize();
                return cfg;
            }
            catch
            {
                // Any read or parse error also returns unsaved defaults and leaves the bad file in
                // place.
                return CreateDefault();
            }
        }

        public void Normalize()
        {
            if (version <= 0)
            {
                version = 1;
            }
            if (String.IsNullOrEmpty(profileName))
            {
                profileName = "default";
            }
            if (tweaks == null)
            {
                tweaks = new TweakConfig();
            }
            if (pinyinPhrases == null)
            {
                pinyinPhrases = new List<PhraseConfig>();
            }
            // This seeding runs before the cleanup pass below, so a list holding only entries with
            // no shortcut ends up empty rather than reseeded.
            if (pinyinPhrases.Count == 0)
            {
                pinyinPhrases.Add(new PhraseConfig("sj", 1, "%yyyy%-%MM%-%dd% %HH%:%mm%:%ss%"));
                pinyinPhrases.Add(new PhraseConfig("sjt", 1, "%yyyy%%MM%%dd%_%HH%%mm%%ss%"));
            }
            // clean invalid phrases
            List<PhraseConfig> clean = new List<PhraseConfig>();
            foreach (PhraseConfig p in pinyinPhrases)
            {
                if (p == null || String.IsNullOrEmpty(p.shortcut))
                {
                    continue;
                }
                // Out-of-range slots are reset rather than dropped; for example, position 0 or 12
                // becomes 1.
                if (p.position < 1 || p.position > 9)
                {
                    p.position = 1;
                }
                if (p.text == null)
                {
                    p.text = "";
                }
                clean.Add(p);
            }
            pinyinPhrases = clean;
            if (restartExplorer != "ask" && restartExplorer != "always" && restartExplorer != "never")
            {
                restartExplorer = "ask";
            }
            if (String.IsNullOrEmpty(profileName))
            {
                profileName = "default";
            }
        }

        /// <summary>
        /// Any failure in creating the folder or writing the file is ignored, so callers get no
        /// signal that nothing was saved.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // GetDirectoryName is empty for a bare file name; the file then goes to the
                // current directory and no folder is created.
                string dir = Path.GetDirectoryName(path);
                if (!String.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string json = ser.Serialize(this);
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
