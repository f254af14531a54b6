using System;

namespace UR.Game.Screens.SlotMachineSlot
{
    /// <summary>
    /// The reel cell's own rules (project rule 12): what a slot ID draws, what a
    /// landed cell does (its win flourish, the wild swap, the special FX), and the
    /// multiplier badge's own showing and printing.
    /// The machine's counting of landed cells and the result live with the screen
    /// that owns the round.
    /// </summary>
    public sealed class SlotMachineSlotPresenter
    {
        // Public ID mapping in this slot material.
        public const int NudgeId = 13;

        private readonly ISlotMachineSlotHost host;

        public SlotMachineSlotPresenter(ISlotMachineSlotHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>the slot the cell is showing now (<c>SlotInMachine</c>); null before the first one is set.</summary>
        public SlotInMachine Slot { get; private set; }

        /// <summary>the badge's own reading, such as "x2".</summary>
        public static string MultiplierText(int multiplier)
        {
            // The rich-text size tag wraps only the x. For example, 2 gives "<size=36>x</size>2".
            return "<size=36>x</size>" + multiplier;
        }

        /// <summary>one cell's slot and its reel position — the machine's fetch already done</summary>
        public void SetSlot(SlotInMachine s, int position, int nudgeRandom, bool blurred)
        {
            Slot = s;
            host.SetMultiplierVisible(false);
            // IDs below 0 or above NudgeId return before any icon is set, so the cell keeps
            // whatever art it last drew. The badge is still hidden.
            if (Slot.ID < 0 || Slot.ID > NudgeId) return;   // cells outside the icon range keep their own art

            if (Slot.ID == NudgeId)
            {
                // A Nudge draws the frame for its position, and two of its four
                // frames show the multiplier badge.
                host.SetIcon(SlotIconSet.Nudges, nudgeRandom * 4 + position);
                host.SetIconInset(5f);
                // Only positions 0 and 3 show the badge, and it starts at x1.
                if (position == 0 || position == 3)
                {
                    host.SetMultiplierVisible(true);
                    host.SetMultiplierText(MultiplierText(1));
                }
            }
            else
            {
                host.SetIcon(blurred ? SlotIconSet.Blurred : SlotIconSet.Icons, Slot.ID);
                host.SetIconInset(0f);
            }
        }

        /// <summary>
        /// A wild plays its own "swap" animation as its cell lands. <c>true</c> means
        /// the swap played instead of the win flourish — the caller stops there.
        /// </summary>
        public bool CheckWild()
        {
            // A Nudge never counts as wild, whatever its Type says. Type must be non-null for any
            // other slot.
            if (Slot.ID != NudgeId && Slot.Type.Equals("wild")) { host.PlayWildSwap(); return true; }
            return false;
        }

        /// <summary>
        /// The win animation is told whether the cell is something other than a Nudge.
        /// </summary>
        public void ShowWinningAnim() => host.PlayWin(Slot.ID != NudgeId);
        public void ShowSpecialFX()   => host.PlaySpecialFX();
        public void ShowMultiplier(int displayedMultiplier)
        {
            host.SetMultiplierText(MultiplierText(displayedMultiplier));
            host.PulseMultiplier();
        }

        /// <summary>a comparable string of the cell's own state — logged on real paints
        /// only (project rule 15)</summary>
        public string Snapshot()
        {
            if (Slot != null)
                return "slot=" + Slot.ID;
            return "empty";
        }
    }
}
