using System;
using UnityEngine;
using UnityEngine.UI;

namespace NewUI
{
    /// <summary>
    /// Registry and switches for the fight HUD. Callers that find no HUD keep
    /// their legacy path.
    /// </summary>
    public static class FightHud
    {
        public static float LastFxRealtime;

        // KO resolution beats.
        public const int KoSlamMs = 180;
        public const int KoSettleMs = 90;
        public const int KoHoldMs = 1100;
        public const int KoOutMs = 200;
        public const float KoCallSeconds = 1.57f;
        public const float KoPace = 1.6f;

        static IFightHud current;

        /// <summary>
        /// Player setting: true when the player turned fight animations off.
        /// </summary>
        public static bool AnimationsOff
        {
            get
            {
                // With no settings manager, animations count as on.
                return SettingsMng.Instance != null
                    && !SettingsMng.Instance.CurrentEnableFightAnimations;
            }
        }

        /// <summary>The HUD registers itself and unregisters when it goes away.</summary>
        public static void Register(IFightHud hud) { current = hud; }
        /// <summary>
        /// Only the registered instance can clear the slot, so a late unregister from an old HUD
        /// never drops a newer one.
        /// </summary>
        public static void Unregister(IFightHud hud) { if (ReferenceEquals(current, hud)) current = null; }

        /// <summary>
        /// The active HUD once it exists, else null. A destroyed HUD counts as
        /// none. Callers must treat null as no HUD and keep their legacy path.
        /// </summary>
        public static IFightHud Current
        {
            get
            {
                var h = current;
                // A HUD whose Unity object was destroyed still compares equal to null through
                // Unity's overloaded operator, so it reports as no HUD even before it unregisters.
                return h is UnityEngine.Object u && u == null ? null : h;
            }
        }

        /// <summary>True while a HUD popup is open over the table.</summary>
        public static bool IsModalOpen()
        {
            var h = Current;
            // Both queries read false when the master switch is off, even if a HUD is registered
            // and open.
            return Enabled && h != null && h.InfoOrPillzboxOpen;
        }

        /// <summary>True while the active HUD asks that the legacy zoom close be blocked.</summary>
        public static bool ShouldBlockLegacyZoomClose()
        {
            var h = Current;
            return Enabled && h != null && h.BlocksLegacyZoomClose;
        }

        /// <summary>
        /// Master switch.
        /// </summary>
        public static bool Enabled = true;
        public static bool SuspenseEnabled = true;
    }

    /// <summary>
    /// Registry and switch for the rift HUD.
    /// </summary>
    public static class RiftHud
    {
        static IRiftHud current;

        public static void Register(IRiftHud hud) { current = hud; }
        public static void Unregister(IRiftHud hud) { if (ReferenceEquals(current, hud)) current = null; }

        /// <summary>
        /// The active HUD once it exists, else null. Callers treat null as no
        /// HUD and keep their legacy path.
        /// </summary>
        public static IRiftHud Current
        {
            get
            {
                var h = current;
                // Same destroyed-object check as the fight HUD: a destroyed Unity object reads as
                // null here.
                return h is UnityEngine.Object u && u == null ? null : h;
            }
        }

        /// <summary>
        /// Master switch, the FightHud.Enabled analogue.
        /// </summary>
        public static bool Enabled = true;
    }
}
