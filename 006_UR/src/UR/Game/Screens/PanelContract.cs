using System;

namespace UR.Game.Screens
{
    public readonly struct PanelContract
    {
        /// <summary>
        /// Phone reference canvas. Landscape swaps width and height to 932x430 and uses match 0.3
        /// instead of 0.7.
        /// </summary>
        public const int PhoneRefW = 430, PhoneRefH = 932;
        public const float PhoneMatch = 0.7f;
        public const float TabletMatch = 0.5f;

        /// <summary>
        /// Bounds of the tablet canvas's short side, in points.
        /// </summary>
        public const float TabletMinShortSide = 744f;
        public const float TabletMaxShortSide = 1032f;
        /// <summary>
        /// A tablet canvas is accepted only while its long side is at most 1.7 times its short
        /// side.
        /// </summary>
        const float TabletMaxAspect = 1.7f;

        public readonly int RefW, RefH;
        public readonly float Match;
        public PanelContract(int refW, int refH, float match) { RefW = refW; RefH = refH; Match = match; }

        /// <summary>
        /// Phone contracts follow the surface's orientation; tablets get the canvas
        /// computed by TabletCanvas.
        /// </summary>
        /// <param name="dpi">Used to keep tablet physical size instead of swallowing it under a phone DPR.</param>
        public static PanelContract For(FormFactor f, int screenW, int screenH, float dpi = 0f, bool ios = false)
        {
            var landscape = screenW > screenH;

            if (f == FormFactor.Tablet)
            {
                TabletCanvas(screenW, screenH, dpi, ios, out var tw, out var th);
                return new PanelContract(tw, th, TabletMatch);
            }

            return landscape
                ? new PanelContract(PhoneRefH, PhoneRefW, 0.3f)
                : new PanelContract(PhoneRefW, PhoneRefH, PhoneMatch);
        }

        /// <summary>
        /// Tablet canvas in points: the screen measured in points (pixels / device
        /// DPR), then scaled into [TabletMinShortSide, TabletMaxShortSide].
        /// iOS uses a DPR of 2; elsewhere it is dpi/160. An unknown dpi (1 or less)
        /// also falls back to 2.
        /// </summary>
        public static void TabletCanvas(int pxW, int pxH, float dpi, bool ios, out int w, out int h)
        {
            // Example: 1600x2560 px at 320 dpi gives a DPR of 2.0, so the screen is 800x1280 pt.
            // Its short side of 800 lies within [744, 1032], so the factor is 1.
            var dpr = ios || dpi <= 1f ? 2f : dpi / 160f;
            var wPt = pxW / dpr; var hPt = pxH / dpr;
            // Example: 1200x1920 px at 320 dpi gives 600x960 pt. The short side 600 is below 744,
            // so the factor is 1.24, which gives 744x1190 after rounding.
            var scale = Math.Max(1f, Math.Min(wPt, hPt));
            var factor = scale < TabletMinShortSide ? TabletMinShortSide / scale
                       : scale > TabletMaxShortSide ? TabletMaxShortSide / scale
                       : 1f;
            w = (int)Math.Round(wPt * factor);
            h = (int)Math.Round(hPt * factor);
        }

        public static bool IsAppContract(int refW, int refH)
        {
            // The phone contract in either orientation sums to 430 + 932 = 1362.
            if (refW + refH == PhoneRefW + PhoneRefH) return true;
            var shortSide = Math.Min(refW, refH);
            var longSide = Math.Max(refW, refH);
            return shortSide >= TabletMinShortSide
                && shortSide <= TabletMaxShortSide
                && longSide <= shortSide * TabletMaxAspect;
        }

        public static OrientationPolicy OrientationFor(FormFactor f)
            => f == FormFactor.Tablet ? OrientationPolicy.LockLandscape : OrientationPolicy.LockPortrait;

        public bool Matches(int refW, int refH, float match)
            => refW == RefW && refH == RefH && Math.Abs(match - Match) < .0001f;
    }
}
