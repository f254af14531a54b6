// Engine members that the 004e views call and the stand-in lacked (the lead reconciles).
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
    public partial class TextSettings
    {
        public List<FontAsset> fallbackFontAssets { get; set; } = new List<FontAsset>();
    }
}
