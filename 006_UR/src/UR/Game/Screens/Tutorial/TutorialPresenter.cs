using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.Tutorial
{
    /// <summary>
    /// Tutorial overlay as a host of its own: Start, the current line (dialog bubble,
    /// NPC and cursor) and the two waits — NEXT button or a tap anywhere on the
    /// overlay. A line's action (Discord) is declared in the line's data and
    /// carried out by the host.
    /// </summary>
    public sealed class TutorialPresenter : IDisposable
    {
        readonly ITutorialHost host;
        /// <summary>
        /// This is a private copy of the received lines. Next consumes it one line at a time.
        /// </summary>
        List<TutorialLine> lines;

        public bool Visible { get; private set; }
        public TutorialLine Current { get; private set; }

        public int Remaining => lines?.Count ?? 0;

        /// <summary>Whether the NEXT button shows for the current line.</summary>
        public bool NextVisible => Current != null && Current.WaitForAction == TutorialConfig.WAITFORACTION.NEXT;

        /// <summary>
        /// Without NEXT, the overlay itself catches taps.
        /// </summary>
        public bool OverlayCatchesTaps => Current != null && !NextVisible;

        public bool HasDialog => Current != null && !string.IsNullOrEmpty(Current.Dialog);
        public bool HasNpc => Current != null && Current.NPC != TutorialConfig.NPC.NONE;

        /// <summary>
        /// The NPC's resource (Kate/Qubik, Morphun otherwise).
        /// </summary>
        public string NpcResource => Current == null ? null
            : (Current.NPC == TutorialConfig.NPC.KATE ? "UITK/TutoKate"
            : (Current.NPC == TutorialConfig.NPC.QUBIK ? "UITK/TutoQubik" : "UITK/TutoMorphun"));
        public bool NpcOnRight => Current != null &&
            (Current.Position == TutorialConfig.POSITION.TR || Current.Position == TutorialConfig.POSITION.BR);

        public bool HasCursors => Current != null && Current.Cursor != TutorialConfig.CURSOR.NONE;
        public bool CursorFromUnder => Current != null && Current.Cursor == TutorialConfig.CURSOR.FROM_UNDER;

        /// <summary>The Position class applied to the bubble.</summary>
        public static string BubbleClass(TutorialConfig.POSITION p)
        {
            switch (p)
            {
                case TutorialConfig.POSITION.BR: return "br";
                case TutorialConfig.POSITION.TL: return "tl";
                case TutorialConfig.POSITION.TR: return "tr";
                default: return "bl";
            }
        }

        public event Action<TutorialChange> Changed;

        public TutorialPresenter(ITutorialHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// A fresh session: the line list is emptied and no line is current.
        /// </summary>
        public void Reset()
        {
            // This clears the copy, not the caller's list.
            lines?.Clear();
            Current = null;
        }

        /// <summary>The received lines: show, then the first line.</summary>
        public void Start(List<TutorialLine> tutorialLines)
        {
            Visible = true;
            // Started is raised before the lines are copied, so listeners still see the previous
            // Remaining.
            Raise(TutorialChange.Started);
            // The list is copied so that removing lines never mutates the caller's list.
            lines = new List<TutorialLine>(tutorialLines);
            Next();
        }

        public void End()
        {
            Current = null;
            Visible = false;
            Raise(TutorialChange.Ended);
        }

        /// <summary>Background tap: advances on the CURSOR wait.</summary>
        public void OverlayTapped()
        {
            if (Current != null && Current.WaitForAction == TutorialConfig.WAITFORACTION.CURSOR)
                Next();
        }

        /// <summary>
        /// NEXT or a line's own action: opens Discord when the line declares it and
        /// the host allows it, then advances. Without a current line the tutorial ends.
        /// </summary>
        public void LineAction()
        {
            // With no current line, the action acts as a close.
            if (Current == null) { End(); return; }
            // Discord opens only for lines that declare it and only when the host allows it. The
            // line advances either way.
            if (Current.Action == TutorialConfig.ACTION.Discord && host.DiscordEligible)
                host.OpenDiscord();
            Next();
        }

        void Next()
        {
            // The old line is cleared first, so views drop it even when the tutorial then ends.
            Raise(TutorialChange.Cleared);
            // An empty or missing list ends the tutorial instead of throwing from First.
            if (lines == null || lines.Count < 1) { End(); return; }
            // The lowest OrderInTutorial goes next, whatever the arrival order. OrderBy is stable,
            // so ties keep their list order.
            Current = lines.OrderBy(c => c.OrderInTutorial).First();
            lines.Remove(Current);
            Raise(TutorialChange.Line);
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("visible=").Append(Visible).Append(";remaining=").Append(Remaining);
            sb.Append(";line=").Append(Current != null ? (Current.OrderInTutorial + ":" + Current.Dialog) : "-");
            sb.Append(";next=").Append(NextVisible);
            return sb.ToString();
        }

        void Raise(TutorialChange c) => Changed?.Invoke(c);

        public void Dispose() => Changed = null;
    }
}
