using System;

namespace UR.Game.Screens.RewardsPreview
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum RewardsPreviewChange
    {
        None   = 0,
        Opened = 1 << 0,
        /// <summary>
        /// Pressing the button again while the list is open closes it.
        /// </summary>
        Closed = 1 << 1,   // re-tapping the open list's button closes it (Bk)
    }

    // The three GenerateRewardNode card cases (ItemType "card", "card_draw", else).
    public enum PrizeVisualKind { Card, Draw, Currency, Back }

    // The lookups of the legacy screen. The Icon asset name is the host's business
    // (Clintz/Card/PackCard/StarShard/Star/Fairy/DiamondClowls/CardShard/Key/Trifle/Palette/
    // JetonSticker); "Gems" matches no Prize Box case in the game code, so the screen shows
    // the Sigils item rows (the registry's Gems value is a dead legacy label).
    public interface IRewardsPreviewData
    {
        /// <summary>
        /// A false result means there is no card for that id, and the node falls back.
        /// </summary>
        bool TryCard(int id, out Card card);         // the Card_N uilayout's data model
        bool TrySticker(int id, out Sticker sticker);// the Trifle_N uilayout's data model
    }

    public interface IRewardsPreviewHost
    {
        void Hide();                                 // HideScreenAsync(this)
        /// <summary>
        /// Opens the card detail popup for the card that was tapped.
        /// </summary>
        void ShowCardInfo(Card card);                // ShowCardPopupCompattedInfo via Card-card.onClick (:202570)
    }
}
