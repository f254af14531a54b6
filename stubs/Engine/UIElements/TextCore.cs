// Stand-in for the engine's TextCore text assets (font assets and panel text settings) as inert data holders.
namespace UnityEngine.TextCore.Text
{
    public partial class TextAsset : ScriptableObject { }
    public partial class FontAsset : TextAsset
    {
        public Font sourceFontFile { get; set; }
        public static FontAsset CreateFontAsset(Font font) => font == null ? null : new FontAsset { sourceFontFile = font, name = font.name };
    }
    public partial class TextSettings : ScriptableObject
    {
        public FontAsset defaultFontAsset { get; set; }
        public System.Collections.Generic.List<FontAsset> fallbackFontAssets { get; set; } = new System.Collections.Generic.List<FontAsset>();
    }
    public partial class PanelTextSettings : TextSettings { }
}
