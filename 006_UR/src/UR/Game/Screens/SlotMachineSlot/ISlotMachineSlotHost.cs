/*
 * Drawing commands for one slot machine cell: which icon set and index to show, the icon inset,
 * the multiplier label and the effect animations.
 */
namespace UR.Game.Screens.SlotMachineSlot {
    public interface ISlotMachineSlotHost {
        void SetIcon(SlotIconSet set, int index);
        void SetIconInset(float outset);
        void SetMultiplierVisible(bool visible);
        void SetMultiplierText(string richText);
        void PlayWildSwap();
        void PlayWin(bool spinIcon);
        void PlaySpecialFX();
        void PulseMultiplier();
    }

    /// <summary>
    /// Picks which icon table the index given to SetIcon refers to.
    /// </summary>
    public enum SlotIconSet {
        Icons,
        Blurred,
        Nudges
    }
}
