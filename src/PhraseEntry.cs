/*
 * PhraseEntry holds one phrase as pinyin, index and text. The parameterless constructor defaults
 * to index 1 and empty strings.
 */
using System;

namespace MyWinPref
{
    public class PhraseEntry
    {
        public string Pinyin { get; set; }
        public int Index { get; set; }
        public string Text { get; set; }

        public PhraseEntry()
        {
            Pinyin = "";
            Text = "";
            Index = 1;
        }

        public PhraseEntry(string pinyin, int index, string text)
        {
            Pinyin = pinyin;
            Index = index;
            Text = text;
        }
    }
}
