/*
 * Edits one deck out of the decks source, whose Loaded map is keyed by SelectedIndex, and passes
 * server work to the host through callbacks. Open picks the selected deck, or else the deck
 * flagged current, fetching the deck list and that deck's cards first when they are missing. Card
 * edits change Editing.TemporaryCharacters, while CardsCount and StarsCount are separate tallies
 * that only ResetCounts, Count, Uncount and ChangeLevel move. Each change raises Changed with
 * flags naming what changed. Members that read Editing without checking IsEditing need a loaded,
 * selected deck first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.Deckbuilder
{
    public sealed class DeckbuilderPresenter : IDisposable
    {
        /// <summary>
        /// Serves both as the fewest cards DeckToSave accepts and as the lower bound of
        /// CountOutOfRange.
        /// </summary>
        public const int MinShownSlots = 8;

        private readonly IDeckbuilderDecks decks;

        private readonly IDeckbuilderHost host;

        /// <summary>
        /// A tally kept by Count and Uncount, not derived from TemporaryCharacters; Add and Remove
        /// leave it unchanged.
        /// </summary>
        public int CardsCount { get; private set; }

        public int StarsCount { get; private set; }

        /// <summary>
        /// Flags can be combined, for example Name | Cards after a card is added.
        /// </summary>
        public event Action<DeckbuilderChange> Changed;

        public DeckbuilderPresenter(IDeckbuilderDecks decks, IDeckbuilderHost host)
        {
            this.decks = decks ?? throw new ArgumentNullException("decks");
            this.host = host ?? throw new ArgumentNullException("host");
        }

        /// <summary>
        /// True only when the list exists and holds SelectedIndex as a key.
        /// </summary>
        public bool IsEditing => decks.Loaded != null && decks.Loaded.ContainsKey(decks.SelectedIndex);

        /// <summary>
        /// Indexes the map with no check, so it throws when IsEditing is false.
        /// </summary>
        public Deck Editing => decks.Loaded[decks.SelectedIndex];

        /// <summary>
        /// For example, 7 or 51 cards give true, and 8 through 50 give false.
        /// </summary>
        public bool CountOutOfRange => CardsCount < MinShownSlots || CardsCount > 50;

        /// <summary>
        /// The asterisk and the temporary name appear only while the deck has unsaved edits.
        /// </summary>
        public string DisplayedName => Editing.IsEdited() ? Editing.TemporaryName + "*" : Editing.Name;

        /// <summary>Open what the list says is selected, falling back to the deck the server marks
        /// current, and into getting hold of the decks if nothing has been fetched yet.</summary>
        public void Open()
        {
            // Any index with no matching key, whether past the end or in a gap inside the keys,
            // falls back to the current deck.
            if (decks.SelectedIndex == -1 || decks.Loaded == null || !decks.Loaded.ContainsKey(decks.SelectedIndex))
            {
                OpenCurrentDeck();
                return;
            }
            decks.Edit(decks.Loaded[decks.SelectedIndex]);
        }

        /// <summary>
        /// When nothing has been fetched, the work finishes inside the host callback; Loaded must
        /// be filled before EditCurrentDeck runs, because that method returns at once on null.
        /// </summary>
        private void OpenCurrentDeck()
        {
            if (decks.Loaded == null)
            {
                host.GetDecks(list =>
                {
                    decks.Loaded = new Dictionary<int, Deck>();
                    // Keys run from 1 in list order, so three decks get 1, 2 and 3.
                    int key = 1;
                    foreach (Deck deck in list)
                    {
                        decks.Loaded.Add(key, deck);
                        key++;
                    }
                    EditCurrentDeck();
                    host.RefreshPinnedFormat();
                });
                return;
            }
            EditCurrentDeck();
        }

        /// <summary>The deck the server marks current, with its cards fetched first if they have not
        /// been. With no decks at all there is nothing to pick, so it becomes a new deck.</summary>
        public void EditCurrentDeck()
        {
            // Still waiting on the list, so there is nothing to do.
            if (decks.Loaded == null) return;
            if (decks.Loaded.Count < 1)
            {
                decks.NewDeck();
                return;
            }
            // The first deck flagged IsCurrent wins; if none is flagged, nothing is opened.
            foreach (KeyValuePair<int, Deck> kv in decks.Loaded)
            {
                if (!kv.Value.IsCurrent) continue;
                Deck deck = kv.Value;
                // The cards are fetched and stored in Cards, and Edit is called only once they
                // arrive.
                if (deck.TemporaryCharacters == null)
                {
                    host.GetDeckCharacters(deck.ID, cards =>
                    {
                        deck.Cards = cards;
                        decks.Edit(deck);
                    });
                    return;
                }
                decks.Edit(deck);
                return;
            }
        }

        public void ShowSelection() => decks.ShowSelection();

        public void HideSelection() => decks.HideSelection();

        /// <summary>
        /// Keys assigned here start at 1, so 0 matches none of them and IsEditing turns false.
        /// </summary>
        public void CloseDeck() => decks.SelectedIndex = 0;

        public void ResetCounts()
        {
            CardsCount = 0;
            StarsCount = 0;
            Raise(DeckbuilderChange.Counts);
        }

        /// <summary>
        /// Each counted card adds 1 card and its level in stars; Count(3) twice gives 2 cards and 6
        /// stars.
        /// </summary>
        public void Count(int level)
        {
            CardsCount++;
            StarsCount += level;
            Raise(DeckbuilderChange.Counts);
        }

        public void Uncount(int level)
        {
            CardsCount--;
            StarsCount -= level;
            Raise(DeckbuilderChange.Counts);
        }

        /// <summary>Re-levelling in the picker: take the card's previous strength away, give the new
        /// one.</summary>
        public void ChangeLevel(CardInDeck card, int targetLevel)
        {
            // The old level is subtracted before card.Level is overwritten; going from 2 to 5 adds
            // 3 stars and leaves CardsCount alone.
            StarsCount -= card.Level;
            StarsCount += targetLevel;
            card.Level = targetLevel;
            Raise(DeckbuilderChange.Name | DeckbuilderChange.Counts);
        }

        /// <summary>A meteora still waiting on its evolution date is only loaned out at its visible
        /// level.</summary>
        public bool IsLockedMeteora(Card card, int level)
            => card.IsMeteora && card.NextEvoReleaseTime > host.Now && level > card.LevelMin;

        /// <summary>Whether the deck already holds as many copies as the card comes in at this level
        /// and state.</summary>
        public bool HasMax(int cardId, int level, string state, int owned)
            => !IsEditing || Editing.AlreadyHasMax(cardId, level, state, owned);

        /// <summary>
        /// Returns false without raising Changed for a missing or non-positive id, a locked
        /// meteora, no open deck, or a full count; the counters are left to the caller.
        /// </summary>
        public bool Add(Card card, int level, string state, int owned)
        {
            if (card == null || card.ID <= 0) return false;
            if (IsLockedMeteora(card, level)) return false;
            if (!IsEditing) return false;
            if (HasMax(card.ID, level, state, owned)) return false;
            // The entry takes its level and state from the arguments, not from the card.
            var added = new CardInDeck(card);
            added.Level = level;
            added.State = state;
            Editing.TemporaryCharacters.Add(added);
            host.Tap("card_added", card.ID.ToString());
            Raise(DeckbuilderChange.Name | DeckbuilderChange.Cards);
            return true;
        }

        /// <summary>
        /// Removes only the first matching entry, and raises Changed and skips the tap even when
        /// nothing matched.
        /// </summary>
        public void Remove(object card)
        {
            List<CardInDeck> temporaries = Editing.TemporaryCharacters;
            for (int i = 0; i < temporaries.Count; i++)
            {
                if (temporaries[i].Equals(card))
                {
                    temporaries.RemoveAt(i);
                    break;
                }
            }
            Raise(DeckbuilderChange.Name | DeckbuilderChange.Cards);
        }

        /// <summary>
        /// Unlike the overload above, it taps and raises only when an entry was removed, and
        /// reports whether one was.
        /// </summary>
        public bool Remove(CardInCollection card)
        {
            List<CardInDeck> temporaries = Editing.TemporaryCharacters;
            for (int i = 0; i < temporaries.Count; i++)
            {
                if (temporaries[i].Equals(card))
                {
                    temporaries.RemoveAt(i);
                    // The tap carries null as its id when the collection entry has no Card.
                    host.Tap("card_removed", card.Card != null ? card.Card.ID.ToString() : null);
                    Raise(DeckbuilderChange.Name | DeckbuilderChange.Cards);
                    return true;
                }
            }
            return false;
        }

        public bool Contains(CardInCollection card)
        {
            // Answers false with no open deck or no card list, where both Remove overloads need
            // them present.
            if (!IsEditing || Editing.TemporaryCharacters == null) return false;
            foreach (CardInDeck entry in Editing.TemporaryCharacters)
            {
                if (entry.Equals(card)) return true;
            }
            return false;
        }

        /// <summary>Swap the deck's whole content for the given cards.</summary>
        public bool Replace(List<CardInDeck> cards)
        {
            if (!IsEditing) return false;
            // The list reference is stored, not copied, and the counters are not updated.
            Editing.TemporaryCharacters = cards;
            Raise(DeckbuilderChange.Cards);
            return true;
        }

        /// <summary>Any loaded deck with an unsaved edit — across all of them, not just the one
        /// open.</summary>
        public bool HasUnsavedChanges()
        {
            // Nothing fetched means nothing edited.
            if (decks.Loaded == null) return false;
            foreach (KeyValuePair<int, Deck> kv in decks.Loaded)
            {
                if (kv.Value.IsEdited()) return true;
            }
            return false;
        }

        /// <summary>
        /// The saved name, unlike DisplayedName, which prefers the temporary one while edited.
        /// </summary>
        public string CurrentName => Editing.Name;

        public void Rename(string name)
        {
            // Only the temporary name changes, so the deck counts as edited until it is saved or
            // reverted.
            Editing.TemporaryName = name;
            Raise(DeckbuilderChange.Name);
        }

        /// <summary>Undo the deck's edits; with none, empty it.</summary>
        public void Revert()
        {
            if (Editing.IsEdited()) Editing.RevertChanges();
            else Editing.TemporaryCharacters = new List<CardInDeck>();
            Raise(DeckbuilderChange.Name | DeckbuilderChange.Cards);
        }

        /// <summary>The deck to save, or null with the player already told why not.</summary>
        public Deck DeckToSave()
        {
            // Tapped before the check, so refused saves are recorded too.
            host.Tap("deck_save", null);
            Deck deck = Editing;
            // A null list counts as 0; with 5 cards the alert asks for 3 more.
            int have = deck.TemporaryCharacters == null ? 0 : deck.TemporaryCharacters.Count;
            if (have < MinShownSlots)
            {
                host.Alert(T._TAG("Deck incomplete"),
                    T._TAG("A deck needs at least {0} cards. Add {1} more to save it."),
                    MinShownSlots, MinShownSlots - have);
                return null;
            }
            return deck;
        }

        /// <summary>
        /// Editing is read again inside the callback, so SelectedIndex must still point at this
        /// deck when removal completes. A deck with no ID match resolves to key 0. SelectedIndex is
        /// not reset afterwards.
        /// </summary>
        public void Delete(Action then)
        {
            host.RemoveDeck(Editing, () =>
            {
                int key = decks.Loaded.FirstOrDefault(d => d.Value.ID == Editing.ID).Key;
                decks.Loaded.Remove(key);
                then?.Invoke();
            });
        }

        /// <summary>
        /// Yields text such as "editing=2;name=Main*;temp=12;cards=12;stars=30", or "editing=-"
        /// followed by the counts when no deck is open.
        /// </summary>
        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("editing=").Append(IsEditing ? decks.SelectedIndex.ToString() : "-");
            if (IsEditing)
            {
                sb.Append(";name=").Append(DisplayedName);
                sb.Append(";temp=").Append(Editing.TemporaryCharacters == null ? "-" : Editing.TemporaryCharacters.Count.ToString());
            }
            sb.Append(";cards=").Append(CardsCount).Append(";stars=").Append(StarsCount);
            return sb.ToString();
        }

        private void Raise(DeckbuilderChange c) => Changed?.Invoke(c);

        /// <summary>
        /// Only drops subscribers; the decks source and the host are not released.
        /// </summary>
        public void Dispose() => Changed = null;
    }
}
