/*
 * Declares the hub screen's contract. IHubData wraps every server call: board, workshop, picker,
 * orders, stakes, purchases, subscriptions, doubles, registrations, exchanges, bids, history and
 * crafting. Each call reports through callbacks rather than return values. IHubHost refreshes home
 * notifications and opens the market, and HubJump describes one jump entry.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.HubScreen
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum HubChange
  {
    None = 0,
    Page = 1 << 0,
    Board = 1 << 1,
    Loading = 1 << 2,
    LoadFailed = 1 << 3
  }

  /* ------------------------------------------------------------------ *
   * The server owns offers, the player's own charges and every rule;   *
   * the panel only triggers URLs and reports what came back.           *
   * ------------------------------------------------------------------ */
  public interface IHubData
  {
    /// <summary>
    /// Reads report failure through onFailed with a string; the actions below use onRefused with an
    /// int and a string instead.
    /// </summary>
    void Get(bool fresh, Action<HubBoard> onLoaded, Action<string> onFailed);
    void Workshop(Action<HubWorkshop> onLoaded, Action<string> onFailed);
    void Picker(int offerId, Action<List<HubPickerEntry>> onLoaded, Action<string> onFailed);
    /// <summary>
    /// Actions that change state take onBoard besides onDone, so a fresh HubBoard can arrive next
    /// to the action's own result.
    /// </summary>
    void Order(int offerId, List<HubCopy> copies,
      Action<List<Reward>, HubDouble> onDone, Action<HubBoard> onBoard,
      Action<int, string> onRefused);
    void Stake(int offerId, List<HubCopy> copies,
      Action onDone, Action<HubBoard> onBoard, Action<int, string> onRefused);
    void Buy(int offerId, Action<List<Reward>> onDone, Action<HubBoard> onBoard,
      Action<int, string> onRefused);
    void Subscribe(int offerId, Action<int> onDone, Action<HubBoard> onBoard,
      Action<int, string> onRefused);
    void Double(int claimId, Action<bool, List<HubGrant>> onDone,
      Action<HubBoard> onBoard, Action<int, string> onRefused);
    void Register(int offerId, HubCardRef piece, Action onDone,
      Action<HubBoard> onBoard, Action<int, string> onRefused);
    void Exchange(int offerId, HubCardRef piece,
      Action<HubCardRef> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused);
    /// <summary>
    /// maxBid is a long, and onDone hands back a long as well.
    /// </summary>
    void Bid(int offerId, long maxBid,
      Action<long> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused);
    void History(Action<List<HubHistoryDeal>, int> onLoaded, Action<string> onFailed);
    void WorkshopCards(string show, string search, int page,
      Action<HubWorkshopPage> onLoaded, Action<string> onFailed);
    /// <summary>
    /// Crafting has four callbacks: the outcome, a new board, a new workshop and a refusal.
    /// </summary>
    void WorkshopCraft(int characterId, int step,
      Action<HubWorkshopOutcome> onDone, Action<HubBoard> onBoard,
      Action<HubWorkshop> onWorkshop, Action<int, string> onRefused);
  }

  /* ------------------------------------------------------------------ *
   * Chrome and modal navigation. The legacy host is a UI script the    *
   * panel must not reference, so its signals become one host.          *
   * ------------------------------------------------------------------ */
  public interface IHubHost
  {
    void RefreshHomeNotifications();
    void OpenMarket();
  }

  /// <summary>
  /// One jump entry: an id, a label key, a count and a new flag.
  /// </summary>
  public struct HubJump
  {
    public string Id;
    public string LabelKey;
    public int Count;
    public bool IsNew;
  }
}
