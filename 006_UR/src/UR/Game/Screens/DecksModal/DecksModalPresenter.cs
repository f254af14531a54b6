/*
 * Backs a deck-picking modal. Refresh copies the host's rows into all and filters them by a
 * case-insensitive name search into shown. Pick, create and play actions hide the modal and call
 * the callbacks stored by Show, passing a row's Key. Deletion goes through a host confirmation,
 * removes the deck on the host only for rows with a positive Id, then drops the row locally and
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.DecksModal
{
    public sealed class DeckRow
    {
        public int Key;

        public string Name;

        public bool Current;

        public long Id;

        public bool NeedsCharacters;

        public object Handle;
    }

    public sealed class DecksModalPresenter : IDisposable
    {
        public static readonly string DeleteTitleKey = T._TAG("Delete deck");

        public static readonly string DeleteTextKey = T._TAG("Are you sure you want to delete the deck {0}?");

        private readonly IDecksModalHost host;

        /// <summary>
        /// Every row from the host, unfiltered; shown holds those that pass the query.
        /// </summary>
        private readonly List<DeckRow> all = new List<DeckRow>();

        private readonly List<DeckRow> shown = new List<DeckRow>();

        private Action<int> pick;

        private Action create;

        public string Query { get; private set; } = "";

        /// <summary>
        /// Counts all rows, not just the shown ones.
        /// </summary>
        public int Count => all.Count;

        public int Max { get; private set; }

        /// <summary>
        /// With Max 10 and 10 decks this is false; Max is set only by Refresh, so it reads 0 before
        /// the first call.
        /// </summary>
        public bool CanCreate => Count < Max;

        public IReadOnlyList<DeckRow> Shown => shown;

        public event Action<DecksModalChange> Changed;

        public DecksModalPresenter(IDecksModalHost host)
        {
            this.host = host ?? throw new ArgumentNullException("host");
        }

        /// <summary>
        /// Clears the query without refreshing, so shown keeps its old filter until Refresh runs.
        /// </summary>
        public void Show(Action<int> onPick, Action onNew)
        {
            pick = onPick;
            create = onNew;
            Query = "";
        }

        public void SetQuery(string q)
        {
            // Null is stored as an empty query, which shows every row.
            Query = q ?? "";
            Refresh();
        }

        public void Refresh()
        {
            all.Clear();
            all.AddRange(host.LoadedDecks() ?? new List<DeckRow>());
            Max = host.MaxDecks;
            shown.Clear();
            foreach (DeckRow d in all)
            {
                // A row with no name matches only the empty query; "main" matches "My Main Deck".
                if (!string.IsNullOrEmpty(Query)
                    && (d.Name ?? "").IndexOf(Query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                shown.Add(d);
            }
            Changed?.Invoke(DecksModalChange.List);
        }

        public void Create()
        {
            host.HideModal();
            create?.Invoke();
        }

        public void Edit(DeckRow d)
        {
            host.HideModal();
            // Picking the deck that is already current just closes the modal.
            if (!d.Current) pick?.Invoke(d.Key);
        }

        public void Play(DeckRow d)
        {
            host.HideModal();
            if (!d.Current) pick?.Invoke(d.Key);
            // Play runs whether or not the deck was already current.
            host.Play();
        }

        public void AskDelete(DeckRow d)
        {
            // The current deck is never offered for deletion.
            if (d.Current) return;
            host.ConfirmDelete(DeleteTitleKey, DeleteTextKey, d.Name, () => Delete(d));
        }

        private void Delete(DeckRow d)
        {
            // A row whose Id is zero or less is dropped locally without calling host.RemoveDeck.
            if (d.Id <= 0)
            {
                Drop(d.Key);
                return;
            }
            host.RemoveDeck(d, () => Drop(d.Key));
        }

        private void Drop(int key)
        {
            host.DropLoaded(key);
            Refresh();
        }

        /// <summary>First time a deck goes on screen the host downloads its cards; once per deck
        /// only.</summary>
        public void LoadCharacters(DeckRow d, Func<bool> stillShown, Action done)
        {
            // The flag is cleared only when the fetch completes, and stillShown is passed on to
            // the host.
            if (!d.NeedsCharacters) return;
            host.FetchCharacters(d, stillShown, () =>
            {
                d.NeedsCharacters = false;
                done?.Invoke();
            });
        }

        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            // Yields text such as "count=3/10|query=ma|2:Main(on)", with "(on)" marking the
            // current deck.
            sb.Append("count=").Append(Count).Append("/").Append(Max).Append("|query=").Append(Query);
            foreach (DeckRow d in shown) sb.Append("|").Append(d.Key).Append(":")
                .Append(d.Name).Append(d.Current ? "(on)" : "");
            return sb.ToString();
        }

        /// <summary>
        /// Clearing the callbacks makes any later Create, Edit or Play only hide the modal.
        /// </summary>
        public void Dispose()
        {
            Changed = null;
            pick = null;
            create = null;
        }
    }
}
