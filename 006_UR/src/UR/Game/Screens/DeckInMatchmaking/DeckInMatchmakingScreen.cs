using System;
using System.Collections.Generic;

namespace UR.Game.Screens.DeckInMatchmaking {
    /// <summary>One card of the list with its level and state.</summary>
    public sealed class DeckCard {
        public object Card;
        public int Level;
        public string State;
    }

    /// <summary>
    /// Loads the quick battle deck into a card list and reports load errors.
    /// </summary>
    public sealed class DeckInMatchmakingPresenter : IDisposable {
        private readonly IDeckInMatchmakingHost host;

        /// <summary>Loading while waiting, Empty when the deck comes back empty, Ready otherwise.</summary>
        public DeckListState State { get; private set; }

        public IReadOnlyList<DeckCard> Cards {
            get { return this.cards; }
        }

        /// <summary>True from Show until Hide.</summary>
        public bool Visible { get; private set; }

        public event Action<DeckInMatchmakingChange> Changed;

        private readonly List<DeckCard> cards = new List<DeckCard>();

        public DeckInMatchmakingPresenter(IDeckInMatchmakingHost host) {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Shows the list, clears it, and starts loading the quick battle deck.
        /// </summary>
        public void Show() {
            this.Visible = true;
            this.cards.Clear();
            this.State = DeckListState.Loading;
            // The list is cleared and set to Loading before the request starts, so an earlier deck
            // never shows while waiting.
            this.Changed?.Invoke(DeckInMatchmakingChange.Cards | DeckInMatchmakingChange.Visible);
            this.host.LoadQuickBattleDeck(this.OnLoaded, this.OnFailed);
        }

        /// <summary>
        /// Ignored once the list is detached; a null list reads as no cards.
        /// </summary>
        private void OnLoaded(List<DeckCard> list) {
            // A load that finishes after the list has been detached is dropped, so it neither
            // changes the state nor raises an event.
            if (!this.host.ListAttached) {
                return;
            }
            this.cards.Clear();
            if (list != null) {
                this.cards.AddRange(list);
            }
            // A failed load leaves State at Loading, since OnFailed only shows the error.
            this.State = this.cards.Count == 0 ? DeckListState.Empty : DeckListState.Cards;
            this.Changed?.Invoke(DeckInMatchmakingChange.Cards);
        }

        private void OnFailed(string message) {
            if (!this.host.ListAttached) {
                return;
            }
            this.host.ShowError(ErrorTitleKey, message);
        }

        public void OpenCard(DeckCard card) {
            this.host.ShowCardInfo(card);
        }

        public void Hide() {
            // The loaded cards are kept on Hide; the next Show clears them.
            this.Visible = false;
            this.Changed?.Invoke(DeckInMatchmakingChange.Visible);
        }

        /// <summary>
        /// Visibility, list state and card count.
        /// </summary>
        public string Snapshot() {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("visible=").Append(this.Visible).Append("|state=").Append(this.State).Append("|cards=").Append(this.cards.Count);
            return s.ToString();
        }

        public void Dispose() {
            this.Changed = null;
        }

        public static readonly string ErrorTitleKey = T._TAG("Error");
    }
}
