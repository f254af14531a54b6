using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.RewardsScreen
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum RewardsScreenChange
    {
        None      = 0,
        /// <summary>
        /// Drives the self-dismiss countdown.
        /// </summary>
        Auto      = 1 << 0,  // the self-dismiss countdown — CloseCountdown.Show(DontOpenAgain)
        PackValue = 1 << 1,  // the legendary/card_collection value text
    }

    public interface IRewardsScreenData
    {
        /// <summary>
        /// Cached market data for a card id.
        /// </summary>
        MarketData CollectionMarketData(int cardId);   // Market.MarketCache
        int OwnedCount(Card c);
    }

    // The cross-screen seam — the certificate diff around the round and the main
    // screen's notification opener (MainScreenManager.ShowNotificationsScreen).
    public interface IRewardsScreenHost
    {
        /// <summary>
        /// Take a snapshot before the rewards round, then pass it to RevealCertificates so only
        /// newly added certificates are revealed.
        /// </summary>
        HashSet<long> SnapshotCertificates();
        void RevealCertificates(List<Reward> rewards, HashSet<long> before);
        /// <summary>
        /// The bool reports whether the notifications screen opened.
        /// </summary>
        bool OpenNotifications();
    }
}
