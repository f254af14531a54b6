// Stand-in for the TextMesh Pro package (TMPro): text components hold their values; no glyph layout or mesh.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        string textValue = "";
        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        /// <summary>Formats like the engine: {0}, {1}, ... with an optional :N decimals suffix, e.g. {0:2}.</summary>
        public void SetText(string format, float arg0) => SetText(format, new[] { arg0 });
        public void SetText(string format, float arg0, float arg1) => SetText(format, new[] { arg0, arg1 });
        public void SetText(string format, float arg0, float arg1, float arg2) => SetText(format, new[] { arg0, arg1, arg2 });
        void SetText(string format, float[] args)
        {
            text = System.Text.RegularExpressions.Regex.Replace(format ?? "", @"\{(\d)(?::(\d))?\}", m =>
            {
                int i = m.Groups[1].Value[0] - '0';
                if (i >= args.Length) return m.Value;
                int dec = m.Groups[2].Success ? m.Groups[2].Value[0] - '0' : 0;
                return args[i].ToString("F" + dec, System.Globalization.CultureInfo.InvariantCulture);
            });
        }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        /// <summary>An instance of the shared material, made on first use (as the engine does).</summary>
        public Material fontMaterial
        {
            get => fontMaterialValue ??= fontSharedMaterial != null ? new Material(fontSharedMaterial) : new Material(Shader.Find("TextMeshPro/Distance Field"));
            set => fontMaterialValue = value;
        }
        Material fontMaterialValue;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        /// <summary>Plain estimate: characters * fontSize * 0.5 (no glyph metrics).</summary>
        public float preferredWidth => text.Length * fontSize * 0.5f;
        /// <summary>
        /// Allows a fixed 1.2 × fontSize for each newline-separated line, so "a\nb" at size 36
        /// gives 86.4; TMP measures from font metrics instead.
        /// </summary>
        public float preferredHeight => text.Length == 0 ? 0f : fontSize * 1.2f * text.Split('\n').Length;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        /// <summary>
        /// Empty here: textInfo and the mesh are never rebuilt, whereas TMP regenerates both.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }

    public partial class TMP_InputField : Selectable
    {
        [Serializable] public partial class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        string textValue = "";
        public string text
        {
            get => textValue;
            set { value ??= ""; if (textValue == value) return; textValue = value; onValueChanged.Invoke(value); }
        }
        public void SetTextWithoutNotify(string input) => textValue = input ?? "";
    }

    public partial class TMP_TextInfo
    {
        /// <summary>
        /// Stays empty here because text is never parsed; TMP fills it from link tags when parsing.
        /// </summary>
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public partial struct TMP_LinkInfo
    {
        internal string linkID;
        public string GetLinkID() => linkID ?? "";
    }

    public static partial class TMP_TextUtilities
    {
        /// <summary>No glyph layout: never over a link.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
    }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_SpriteAsset : ScriptableObject
    {
        public Texture spriteSheet;
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; } = new List<TMP_SpriteGlyph>();
    }

    public partial class TMP_SpriteCharacter
    {
        public string name { get; set; }
        public uint glyphIndex { get; set; }
        public UnityEngine.TextCore.Glyph glyph { get; set; }
    }

    public partial class TMP_SpriteGlyph : UnityEngine.TextCore.Glyph { }
}

namespace UnityEngine.TextCore
{
    public partial class Glyph
    {
        public uint index { get; set; }
        public GlyphRect glyphRect { get; set; }
    }

    public partial struct GlyphRect
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
}
