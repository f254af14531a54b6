/*
 * Holds the fetched decks, keyed from 1, and the key of the deck chosen for editing. LoadDecks
 * fills the map through the services callback. Editing, creating and auto-building decks all open
 * the site collection instead when SiteLinks is on. Other members that touch LoadedDecks without a
 * null check need the list loaded first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.Decks
{
    public sealed class DecksPresenter : IDisposable
    {
        private readonly IDecksServices services;

        public Dictionary<int, Deck> LoadedDecks { get; set; }

        /// <summary>
        /// -1 means no deck is selected yet.
        /// </summary>
        public int SelectedDeckIndex { get; set; } = -1;

        // True once the server's list arrived.
        public bool AreDecksLoaded => LoadedDecks != null;

        public DecksPresenter(IDecksServices services)
        {
            this.services = services ?? throw new ArgumentNullException("services");
        }

        public void LoadDecks()
        {
            // Once loaded, the list is never fetched again by this method.
            if (LoadedDecks != null) return;
            services.GetDecks(list =>
            {
                LoadedDecks = new Dictionary<int, Deck>();
                int key = 1;
                foreach (Deck deck in list)
                {
                    LoadedDecks.Add(key, deck);
                    key++;
                }
                services.RefreshPinnedFormat();
            });
        }

        public void EditDeck(Deck deck)
        {
            if (services.SiteLinks)
            {
                services.OpenSiteCollection();
                return;
            }
            // A deck with no ID match gives key 0.
            SelectedDeckIndex = LoadedDecks.FirstOrDefault(d => d.Value.ID == deck.ID).Key;
            services.EditSelectedDeck();
        }

        public void NewDeck()
        {
            if (services.SiteLinks)
            {
                services.OpenSiteCollection();
                return;
            }
            // At the limit, the player is alerted and nothing is added.
            if (LoadedDecks.Count >= services.MaxDecks)
            {
                services.AlertTooManyDecks(services.MaxDecks);
                return;
            }
            // One above the highest key, not the count, so gaps are not reused: keys 1, 2 and 5
            // give 6, and an empty map gives 1.
            SelectedDeckIndex = LoadedDecks.Count > 0 ? LoadedDecks.Keys.Max() + 1 : 1;
            LoadedDecks.Add(SelectedDeckIndex, new Deck());
            services.EditNewDeck();
        }

        public void AddDeck(Deck deck)
        {
            int key = LoadedDecks.Count > 0 ? LoadedDecks.Keys.Max() + 1 : 1;
            LoadedDecks.Add(key, deck);
            // SelectedDeckIndex is left as is; only after the host's selection callback is the
            // deck with this ID marked current, and every other deck is unmarked.
            services.SelectDeck(deck, () =>
            {
                foreach (KeyValuePair<int, Deck> kv in LoadedDecks)
                {
                    kv.Value.IsCurrent = kv.Value.ID == deck.ID;
                }
            });
        }

        /// <summary>How many copies of this (card, level, state) are already in the deck being edited.</summary>
        public int GetCardCountInCurrentDeck(int cardID, int level, string state)
        {
            int count = 0;
            if (LoadedDecks != null && LoadedDecks.ContainsKey(SelectedDeckIndex)
                && LoadedDecks[SelectedDeckIndex].TemporaryCharacters != null)
            {
                foreach (CardInDeck card in LoadedDecks[SelectedDeckIndex].TemporaryCharacters)
                {
                    // A copy counts only when id, level and state all match, with states compared
                    // by ordinal string equality.
                    if (card.ID == cardID && card.Level == level && card.State == state) count++;
                }
            }
            return count;
        }

        public void AutoDeck()
        {
            if (services.SiteLinks)
            {
                services.OpenSiteCollection();
                return;
            }
            services.ShowAutoDeck();
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            // Keys are listed in ascending order, for example "decks=1,2,5 selected=2", and "-"
            // before loading.
            sb.Append("decks=").Append(LoadedDecks == null ? "-"
                : string.Join(",", LoadedDecks.Keys.OrderBy(k => k).Select(k => k.ToString())));
            sb.Append(" selected=").Append(SelectedDeckIndex);
            return sb.ToString();
        }

        public void Dispose() { }
    }
}
