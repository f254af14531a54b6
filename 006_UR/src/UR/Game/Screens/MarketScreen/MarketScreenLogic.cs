using System;
using System.Collections.Generic;

namespace UR.Game.Screens.MarketScreen
{
    // What the view-model needs but does not own — the fight history, the players
    // network and the UIManager stack stay in MarketScreen behind this adapter.
    public interface IMarketServices
    {
        /// <summary>
        /// This is the clock the view-model runs on; it comes from the host so timing can be
        /// controlled.
        /// </summary>
        long Now { get; }
        MarketHoldUp HoldUp { get; }
        // Cached clubs of a {club_id: n} id map (UIManager.ShowHoldUp) — new ids load.
        void LoadHoldUpClubs(List<int> ids, Action<List<Club>> done);
        /// <summary>
        /// This marks the hold-up as seen; ClearHoldUpCheck undoes it.
        /// </summary>
        void MarkHoldUpChecked();
        void ClearHoldUpCheck();
        void ShowClub(Club club);
        // The "Loaded" flag of the FaQ button (PlayerLog.IsSeenMarketFaq).
        bool FaqSeen { get; }
        void MarkFaqSeen();
        void ShowFaq();
        void LogSearch();
        bool LotsOpen { get; }
        bool NegotiationOpen { get; }
        int MinLotCopies { get; }
        bool MarketUnlocked { get; }
        bool PrivateSalesUnlocked { get; }
        bool ClintzUnlocked { get; }
        /// <summary>
        /// The owned count depends on both the level and the state, not on the card alone.
        /// </summary>
        int Owned(Card card, int level, string state);
        long MarketPrice(Card card, string state);
        long BankPrice(Card card, string state);
        bool IsLegendary(Card card);
        /// <summary>
        /// Formats a number for display; the formatting rules are the host's.
        /// </summary>
        string Number(long value);
        /// <summary>
        /// The target is used by the private and negotiable sale types, and done fires once the
        /// host has finished the sell.
        /// </summary>
        void Sell(MarketSellType type, MarketBasketLine line, int qty, string target,
            Action done);
        void PlaySoldSound();
        // A spaced gate around the send (legacy setTimeout): Unity's MonoBehaviour
        // coroutines when the host has one, otherwise immediate.
        void After(int ms, Action action);
        void Alert(string titleKey, string textKey, params object[] args);
        // yes only — "no" stays silent, the StreakResetLogic pattern.
        void Confirm(string titleKey, object[] titleArgs, string textKey, object[] textArgs, Action yes);
    }

    /// <summary>
    /// The order of the declarations fixes the int values of the sell types.
    /// </summary>
    public enum MarketSellType { Public, Private, Kate, Negotiable }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum MarketChange
    {
        /// <summary>
        /// Each entry is one bit, so a signal can mix basket, list and dot updates.
        /// </summary>
        None        = 0,
        HoldUp      = 1 << 0,  // PopHoldedUpPlayers
        Basket      = 1 << 1,  // the lot tray strip, incl. the FaQ button
        BasketBody  = 1 << 2,  // the tray's inner content (negotiable price edits)
        SellList    = 1 << 3,  // the card list of the sheet
        SalesDots   = 1 << 4,  // UpdateSalesDots
    }
}
