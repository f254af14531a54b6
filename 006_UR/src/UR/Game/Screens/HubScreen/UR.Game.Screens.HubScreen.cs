using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace UR.Game.Screens.HubScreen
{
    /// <summary>The Hub's pure logic, separated from the presentation shell.
    /// The board and the workshop may arrive in either order, in the same tick, or inverted
    /// around an Open that discarded both: the presenter keeps them independent and only ever
    /// redraws from the latest of each.</summary>
    public sealed class HubPresenter : IDisposable
    {
        /// <summary>
        /// Set by Dispose; every receive callback checks it first, so replies landing after
        /// teardown neither store data nor raise events.
        /// </summary>
        bool disposed;

        public IHubData Data { get; }
        public IHubHost Host { get; }

        public HubPresenter(IHubData data, IHubHost host)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            Host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public event Action<HubChange> Changed;
        public HubBoard Board { get; private set; }
        public HubWorkshop Workshop { get; private set; }

        /// <summary>The section on the board — null on the business column.</summary>
        public string Section { get; private set; }

        /// <summary>A sub-page is open — the board is away.</summary>
        public bool InSubPage { get; private set; }

        /// <summary>A scroll request, consumed once by whichever redraw first has room for it.</summary>
        public string PendingFocus { get; private set; }
        public string LoadError { get; private set; }

        /// <summary>
        /// Suppressed after disposal and for an empty change set, so listeners never see a None
        /// notification.
        /// </summary>
        void Raise(HubChange c) { if (!disposed && c != HubChange.None) Changed?.Invoke(c); }

        public void Open(string focus, bool load = true)
        {
            // Both halves are dropped so a redraw can never mix this visit with data left from an
            // earlier one.
            Board = null;
            Workshop = null;
            // "business" maps to no section, and a "workshop" focus selects the collectors
            // section; any other focus is used as the section id directly.
            Section = focus == "business" ? null : focus == "workshop" ? "collectors" : focus;
            PendingFocus = focus;
            ShowBoardPage();
            if (load) Load(false);
            Host.RefreshHomeNotifications();
        }

        /// <summary>Keep a Shop visit that left its content behind: show it now, refresh behind.</summary>
        public void Preload(HubBoard b, HubWorkshop w)
        {
            Workshop = w;
            ReceiveBoard(b);
        }

        public void Load(bool fresh)
        {
            if (Board == null) Raise(HubChange.Loading);
            // A failure is reported only while nothing is drawn; once a board exists, a late error
            // is ignored so the stale board stays on screen.
            Data.Get(fresh, ReceiveBoard, err => { if (disposed || Board != null) return; LoadError = err; Raise(HubChange.LoadFailed); });
            Data.Workshop(ReceiveWorkshop, null);
        }

        public void ReceiveWorkshop(HubWorkshop w)
        {
            if (disposed) return;
            Workshop = w;
            // Without a board there is nothing to redraw into, so the workshop is just stored and
            // drawn by the next board redraw.
            if (!InSubPage && Board != null) Raise(HubChange.Board);
        }

        public void ReceiveBoard(HubBoard b)
        {
            if (disposed) return;
            if (Board != null)
            {
                // Offers already flagged new on the old board keep the flag on the replacement,
                // matched by Id, so a refresh cannot clear a badge the player has not yet seen.
                var seen = new HashSet<int>(AllOffers(Board).Where(o => o.IsNew).Select(o => o.Id));
                foreach (var o in AllOffers(b)) if (seen.Contains(o.Id)) o.IsNew = true;
            }
            Board = b;
            // While a sub-page is open the board is only stored; ShowBoardPage raises the redraw
            // when the page returns.
            if (!InSubPage) Raise(HubChange.Board);
        }

        static IEnumerable<HubOffer> AllOffers(HubBoard b)
            => b.Orders.Concat(b.Collectors).Concat(b.Legendaries).Concat(b.Finds).Concat(b.Auctions).Concat(b.Exchanges);

        public void ShowBoardPage()
        {
            InSubPage = false;
            // Always raises Page; Board is added only when there is a board to draw.
            Raise(HubChange.Page | (Board != null ? HubChange.Board : HubChange.None));
        }

        public void EnterSubPage() { InSubPage = true; }

        public bool SelectSection(string id)
        {
            if (Section == id) return false;
            ShowSection(id);
            return true;
        }

        public void ShowSection(string id)
        {
            Section = id;
            Raise(HubChange.Board);
        }

        public List<HubJump> JumpLinks()
        {
            var b = Board;
            var links = new List<HubJump>();

            // A link is added only when shown; its new badge comes from the offers list, while its
            // count may include entries outside that list.
            void L(string id, string label, List<HubOffer> offers, int count, bool shown)
            {
                if (!shown) return;
                links.Add(new HubJump { Id = id, LabelKey = label, Count = count, IsNew = offers.Any(o => o.IsNew) });
            }

            L("orders", T._TAG("Orders"), b.Orders, b.Orders.Count, b.Orders.Count > 0);
            // Collectors is always listed, even when empty, so the strip never comes out empty
            // once a board exists.
            L("collectors", T._TAG("Collectors"), b.Collectors, b.Collectors.Count, true);
            L("legendaries", T._TAG("The Legendaries"), b.Legendaries, b.Legendaries.Count, b.Legendaries.Count > 0);
            L("finds", T._TAG("Finds"), b.Finds, b.Finds.Count, b.Finds.Count > 0);
            // Upcoming exchanges count toward the badge and keep the link visible, but cannot mark
            // it new.
            L("exchanges", T._TAG("Exchanges"), b.Exchanges, b.Exchanges.Count + b.UpcomingExchanges.Count, b.Exchanges.Count > 0 || b.UpcomingExchanges.Count > 0);
            // A scheduled next auction keeps the link even with no live auctions; its count is
            // then zero.
            L("auctions", T._TAG("Auctions"), b.Auctions, b.Auctions.Count, b.Auctions.Count > 0 || b.NextAuctionAt > 0);
            return links;
        }

        /// <summary>The selection must point at a section the board actually draws.</summary>
        public void ResolveSection(List<HubJump> links)
        {
            // An empty list leaves Section untouched. Otherwise a stale or null selection falls
            // back to the first drawn link.
            if (links.Count > 0 && !links.Any(j => j.Id == Section)) Section = links[0].Id;
        }

        /// <summary>The pending scroll: "workshop" stays pending until the rebuilt shelf exists,
        /// the rest are consumed at once.</summary>
        public string TakeFocus(bool workshopReady)
        {
            var f = PendingFocus;
            if (f == null) return null;
            // Example: PendingFocus "workshop" with workshopReady false is returned but kept, so
            // the next redraw scrolls again once the shelf is built.
            if (f != "workshop" || workshopReady) PendingFocus = null;
            return f;
        }

        /// <summary>A craft panel just closed: bring the shelf back into view and show the board again.</summary>
        public void Crafted()
        {
            PendingFocus = "workshop";
            ShowBoardPage();
        }

        /// <summary>A craft's reload arrived while a panel was open: keep it parked until the
        /// panel closes and the page is shown.</summary>
        public void WorkshopAfterCraft(HubWorkshop w)
        {
            if (disposed) return;
            Workshop = w;
            // The data is stored; the focus and redraw wait for Crafted, which sets the focus when
            // the panel closes.
            if (InSubPage) return;
            PendingFocus = "workshop";
            Raise(HubChange.Board);
        }

        /// <summary>Deterministic state digest.</summary>
        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("section=").Append(Section ?? "-");
            sb.Append(" sub=").Append(InSubPage ? 1 : 0);
            sb.Append(" focus=").Append(PendingFocus ?? "-");
            sb.Append(" board=").Append(Board != null ? 1 : 0);
            sb.Append(" workshop=").Append(Workshop != null ? 1 : 0);
            // Link entries appear only with a board, since JumpLinks reads the board's lists
            // directly.
            if (Board != null) foreach (var j in JumpLinks()) sb.Append(" [").Append(j.Id).Append(':').Append(j.Count).Append(j.IsNew ? "*" : "").Append(']');
            return sb.ToString();
        }

        public void Dispose() { disposed = true; Changed = null; }
    }
}
