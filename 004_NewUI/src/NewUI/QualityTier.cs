/*
 * Maps three quality tiers to fixed frame rate, anti-aliasing, post-processing and shadow indexes
 * on SettingsMng, and remembers the chosen tier or Custom under one saved key. Current reads that
 * key, and without it reports Custom when any single video setting was saved, otherwise the
 * detected tier. FirstRun fills the key after scene load, and MarkCustom records a manual change
 * except while Apply is writing settings.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public static class QualityTier
    {
        public enum Tier { High, Medium, Low }
        /// <summary>
        /// Saved instead of a tier index when the video settings are no longer set by a tier.
        /// </summary>
        public const int Custom = -1;
        private const string Key = "QUALITY_TIER";
        /// <summary>
        /// True only while Apply writes settings, so MarkCustom ignores calls made during those
        /// writes.
        /// </summary>
        private static bool applying;
        /// <summary>
        /// Always reports High.
        /// </summary>
        public static Tier Detect() => Tier.High;

        public static bool DesktopClass =>
            DisplayProfile.Current == DisplayProfile.Kind.Desktop || DisplayProfile.Current == DisplayProfile.Kind.SteamDeck;

        public static int Current
        {
            get
            {
                if (SaveHandler.HasValue(Key)) return SaveHandler.GetValue<int>(Key);
                return AnyVideoSettingSaved() ? Custom : (int)Detect();
            }
        }

        /// <summary>
        /// Does nothing without SettingsMng. Every tier keeps 60 FPS and sets the other three
        /// indexes to 2, 1 or 0; the key is saved after the finally, so the tier overwrites any
        /// value stored while settings changed.
        /// </summary>
        public static void Apply(Tier tier)
        {
            SettingsMng s = SettingsMng.Instance;
            if (s == null) return;
            applying = true;
            try
            {
                switch (tier)
                {
                    case Tier.High:
                        s.CurrentFPS = 60;
                        s.CurrentAntiAliasingIndex = 2;
                        s.CurrentPostProcessQualityIndex = 2;
                        s.CurrentShadowsQualityIndex = 2;
                        break;
                    case Tier.Medium:
                        s.CurrentFPS = 60;
                        s.CurrentAntiAliasingIndex = 1;
                        s.CurrentPostProcessQualityIndex = 1;
                        s.CurrentShadowsQualityIndex = 1;
                        break;
                    default:
                        s.CurrentFPS = 60;
                        s.CurrentAntiAliasingIndex = 0;
                        s.CurrentPostProcessQualityIndex = 0;
                        s.CurrentShadowsQualityIndex = 0;
                        break;
                }
            }
            finally { applying = false; }
            SaveHandler.SetValue(Key, (int)tier);
        }

        /// <summary>
        /// True for High, stored as 0, and for Custom.
        /// </summary>
        public static bool RichMotion { get { int c = Current; return c == 0 || c == Custom; } }
        public static void MarkCustom() { if (!applying) SaveHandler.SetValue(Key, Custom); }

        /// <summary>
        /// Returns at once when the key exists; otherwise it saves Custom if any video setting was
        /// saved, or applies the detected tier. With no SettingsMng nothing is saved, so a later
        /// run tries again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void FirstRun()
        {
            if (SaveHandler.HasValue(Key)) return;
            if (AnyVideoSettingSaved()) SaveHandler.SetValue(Key, Custom);
            else if (SettingsMng.Instance != null) Apply(Detect());
        }

        private static bool AnyVideoSettingSaved() =>
            SaveHandler.HasValue("CURRENT_FPS") || SaveHandler.HasValue("CURRENT_ANTI_ALIASING_INDEX") ||
            SaveHandler.HasValue("CURRENT_POST_PROCESS_QUALITY_INDEX") || SaveHandler.HasValue("CURRENT_SHADOWS_QUALITY_INDEX");
    }
}
