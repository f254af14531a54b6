using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// The CJK fallback font of the UI Toolkit texts, added only once it is needed: for Japanese,
    /// Korean or Chinese, for the settings' language row, or when server text (API replies, socket
    /// messages) holds CJK characters. Once added it stays for the session.
    /// </summary>
    public static class CjkFonts
    {
        const string FontPath = "Fonts/NotoSansCJK";
        // Set by Scan, which runs on the API's parsing thread; read on the main thread.
        static volatile bool wanted;
        static bool applied;
        static FontAsset font;

        public static void Scan(string text)
        {
            if (wanted || string.IsNullOrEmpty(text)) return;
            foreach (char c in text)
                if (IsCjk(c)) { wanted = true; return; }
        }

        public static void ApplyIfWanted() { if (wanted && !applied) Ensure(); }

        public static void EnsureForLanguage(int languageIndex)
        {
            switch ((GameConfig.SUPPORTED_LANGUAGES)languageIndex)
            {
                case GameConfig.SUPPORTED_LANGUAGES.JAPANESE:
                case GameConfig.SUPPORTED_LANGUAGES.KOREAN:
                case GameConfig.SUPPORTED_LANGUAGES.SIMPLIFIED_CHINESE:
                case GameConfig.SUPPORTED_LANGUAGES.TRADITIONAL_CHINESE:
                    Ensure();
                    break;
            }
        }

        /// <summary>Loads the font once and adds it to the fallback list of every document's text settings.</summary>
        public static void Ensure()
        {
            wanted = true;
            if (!applied) { applied = true; font = Resources.Load<FontAsset>(FontPath); }
            if (font == null) return;
            foreach (UIDocument doc in Object.FindObjectsOfType<UIDocument>(true))
            {
                TextSettings ts = doc.panelSettings != null ? doc.panelSettings.textSettings : null;
                if (ts == null) continue;
                if (ts.fallbackFontAssets == null) ts.fallbackFontAssets = new List<FontAsset>();
                if (!ts.fallbackFontAssets.Contains(font)) ts.fallbackFontAssets.Add(font);
            }
        }

        // Kana, CJK ideographs (and extension A), Hangul jamo and syllables, full-width forms.
        static bool IsCjk(char c) =>
            (c >= '\u3040' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u4DBF') || (c >= '\u4E00' && c <= '\u9FFF')
            || (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3130' && c <= '\u318F') || (c >= '\uAC00' && c <= '\uD7AF')
            || (c >= '\uFF00' && c <= '\uFFEF');
    }
}
