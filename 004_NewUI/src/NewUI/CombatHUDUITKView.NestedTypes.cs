using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Per-side widget references plus change caches, so each refresh touches only the parts
        /// whose source values moved.
        /// </summary>
        private class SideHUD
        {
            public VisualElement panel, avatar;
            public VisualElement lifebar, lifeFill, lifeTrail, lifePill;
            public VisualElement heart, pillzIco, idcol, meta, ident;
            public Label nameLbl, lifeLbl, pillzLbl;
            public bool turnShown;
            public string lastAvatarUrl, lastCertUrl;
            public string lastAvatarFrame, lastAvatarFrameRaw, lastMetaKey; // caches for frame image + rank & chain tooltips
            public VisualElement avFrame; // cosmetic frame wrapper around the avatar
            public VisualElement pillzPill; // border wrapper around the pillz pill
            public VisualElement lifeStatusGlow, pillzStatusGlow; // status hold-glow under life/pill borders (poison purple, heal orange)
            /// <summary>
            /// NaN compares unequal to every value, so the first clamp check always applies the
            /// cap.
            /// </summary>
            public float lastIdentCap = float.NaN; // zoom clamp change cache (3-line clamp)
            public float fullIdentH = float.NaN; // measured one-line ident height, measured once pre-clamp
            /// <summary>
            /// MinValue and -1 cannot match a real first reading, which forces the initial life
            /// build.
            /// </summary>
            public int lastLife = int.MinValue, lastBaseLife = -1; // delta-detection: life bar + number rebuild ONLY when GetBaseLife() moves
            public int lastPillz = int.MinValue, lastBasePillz = -1, lastCertLevel = int.MinValue; // pill number+status-fill+stats-strip+rank-chip rebuild ONLY when pillz cap/pillzbox/cert moves
        }

        /// <summary>Status hold-glow kind shown under the life/pill borders.</summary>
        public enum StatusKind { None, Poison, Heal, Dope, Consume }

        /// <summary>
        /// One narration entry tagged with the round it belongs to.
        /// </summary>
        private struct NarrLine
        {
            public int Round;
            public string Text;
        }
    }
}
