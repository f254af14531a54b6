using System;

namespace UR.Game.Screens.MotionPanel
{
    // The facade of MotionPanelScreen's view-model (MotionPanelLogic.cs) — the
    // shared zone + arrow that alternate outside the sheet popups (v69.6:
    // ArrowHandler.zoneID, readed by only 3 binaries). The host owns the two
    // StateGroups and the visual-elements map; the assignment stays in the group's
    // transition-event handlers (game_01.js:1234763+), the z/l writes after them.
    public interface IMotionPanelHost
    {
        /// <summary>
        /// Reflects what SetGroupActive last set; the view-model reads it back instead of keeping
        /// its own copy.
        /// </summary>
        bool GroupActive { get; }
        // Wj's group transitions — in the js: ry()/es().SetActive at :1233815/:1234758.
        void SetGroupActive(bool active);
        /// <summary>
        /// Zone and arrow may be missing, so check these before calling In or Out on them.
        /// </summary>
        bool HasZone { get; }
        bool HasArrow { get; }
        void ZoneIn();    // homeMotionZone.events.in()  (z = !0)
        void ArrowIn();   // homeMotionArrow.events.in() (l = !0)
        /// <summary>
        /// The state changes only in done, after the out animation; code that reads the state
        /// before then still sees the zone in.
        /// </summary>
        void ZoneOut(Action done);   // .out() runs first, then the write (z = !1)
        void ArrowOut(Action done);  // l = !1
    }
}
