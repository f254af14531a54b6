using System;

namespace UR.Game.Screens
{
    /// <summary>
    /// Decides when the working surface yields a new form factor. Pure: no displays,
    /// no DPI API, no clock anywhere in it — the caller feeds it a sample (width,
    /// height, DPI) each frame together with the current time.
    /// </summary>
    public sealed class FormFactorDebouncer
    {
        /// <summary>
        /// How long (seconds) the raw facts — width, height and DPI — must stay
        /// identical before the classification is allowed to flip.
        /// </summary>
        public const float StableSeconds = 0.2f;

        /// <summary>
        /// Diagonal (inches) a phone needs to become a tablet, and below which a
        /// tablet falls back to a phone.
        /// </summary>
        public const float TabletEnterInches = 7.25f;
        public const float TabletLeaveInches = 6.75f;

        /// <summary>
        /// Aspect (longer side / shorter side) at or above which a tablet becomes a
        /// phone, and below which a phone may become a tablet.
        /// </summary>
        public const float PhoneEnterAspect = 1.85f;
        public const float PhoneLeaveAspect = 1.78f;

        /// <summary>
        /// This only changes when Sample sees facts that have held for StableSeconds, or when Force
        /// is called.
        /// </summary>
        public FormFactor Current { get; private set; }
        float stableSince;
        /// <summary>
        /// These start at -1, which no real sample matches, so the first Sample always restarts the
        /// clock and returns false.
        /// </summary>
        int lastW = -1, lastH = -1; float lastDpi = -1f;

        public FormFactorDebouncer(FormFactor initial) { Current = initial; }

        /// <summary>
        /// Pure classification with hysteresis around the current form factor.
        /// </summary>
        public static FormFactor Classify(FormFactor current, int width, int height, float dpi)
        {
            // Clamped to at least 1 so a zero-sized surface cannot divide by zero.
            int shortSide = Math.Max(1, Math.Min(width, height));
            var aspect = (float)Math.Max(width, height) / shortSide;
            if (dpi <= 1f) return FormFactor.Phone;     // no DPI: no tablet
            var wide = width / dpi;
            var tall = height / dpi;
            var diagonal = (float)Math.Sqrt(wide * wide + tall * tall);
            // Hysteresis: a tablet stays a tablet until the aspect reaches 1.85 or the diagonal
            // drops below 6.75 in. A phone only becomes a tablet below 1.78 and at 7.25 in or
            // more. Sizes between the thresholds keep the current family.
            if (current == FormFactor.Tablet)
                return aspect < PhoneEnterAspect && diagonal >= TabletLeaveInches
                    ? FormFactor.Tablet : FormFactor.Phone;
            return aspect >= PhoneLeaveAspect || diagonal < TabletEnterInches
                ? FormFactor.Phone : FormFactor.Tablet;
        }

        /// <summary>Returns true on the frame a new family becomes current.</summary>
        public bool Sample(float now, int width, int height, float dpi)
        {
            // DPI is compared with a 0.01 tolerance so float jitter does not keep restarting the
            // clock.
            if (width != lastW || height != lastH || Math.Abs(dpi - lastDpi) > 0.01f)
            {                               // any fact moving restarts the clock
                lastW = width; lastH = height; lastDpi = dpi;
                stableSince = now;
                return false;
            }
            // Facts that have held for less than 0.2 s never reclassify, so a resize in progress
            // cannot flip the family mid-gesture.
            if (now - stableSince < StableSeconds) return false;

            var next = Classify(Current, width, height, dpi);
            bool changed = next != Current;
            Current = next;
            return changed;
        }

        /// <summary>Sets the current form factor directly.</summary>
        public void Force(FormFactor f) => Current = f;
    }
}
