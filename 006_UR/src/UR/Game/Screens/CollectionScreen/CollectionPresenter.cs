/*
 * Keeps the collection screen's state: the current tab, deck mode, the grid or list view, and the
 * list of card entries shown. Most changes go through methods that raise Changed with a
 * CollectionChange kind, so a view can redraw only what changed. BeginShow, RequestTab and
 * ApplyViewPref change state without raising anything. View changes are persisted through
 * ICollectionData.SaveViewPref before the event fires. GenerateEvos expands each card into one
 * entry per level and visible evolution state. It pairs owned serial numbers with owned levels for
 * the "i" and "rp" states. Cards stays null until BuildCards runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.CollectionScreen
{
    public sealed class CollectionPresenter : IDisposable
    {
        public const string Album = "album";
        public const string Stickerz = "stickerz";
        public const string Showcase = "showcase";
        public const string Presets = "presets";

        public const string ViewPrefsKey = "collection.view";

        private readonly ICollectionData data;
        private readonly ICollectionNavigation nav;
        private readonly CollectionCapabilities caps;

        public string Tab { get; private set; } = Album;

        public bool DeckMode { get; private set; }

        public bool ListView { get; private set; }

        public int Cols { get; private set; } = 3;

        public List<CardInCollection> Cards { get; private set; }

        public event Action<CollectionChange> Changed;

        public CollectionPresenter(ICollectionData data, ICollectionNavigation nav,
            CollectionCapabilities caps)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
            // A null caps falls back to a default instance, so PresetsInModal is false and presets
            // open as a normal tab.
            this.caps = caps ?? new CollectionCapabilities();
        }

        public bool GridActive => Tab == Album;

        public bool BeginShow()
        {
            // A pending deck step only counts on the album tab. This method can switch DeckMode on
            // but never off, and it raises no event.
            bool queued = Tab == Album && data.DeckStepPending();
            if (queued)
            {
                DeckMode = true;
            }
            return queued;
        }

        /// <summary>
        /// "deck" is not a real tab and maps to the album tab. For example, RequestTab("deck",
        /// false) sets Tab to album and DeckMode to true, and returns true. With screenUp true,
        /// DeckMode is left as it was. No event is raised either way.
        /// </summary>
        public bool RequestTab(string key, bool screenUp)
        {
            bool deck = key == "deck";
            if (deck)
            {
                key = Album;
            }
            Tab = key;
            if (!screenUp)
            {
                DeckMode = deck;
            }
            return deck;
        }

        public bool SelectTab(string key, bool openingPreset = false)
        {
            // When presets live in a modal, the tab does not change and no event is raised, unless
            // one preset is to be opened on the tab.
            if (caps.PresetsInModal && key == Presets && !openingPreset)
            {
                nav.ShowPresetsModal();
                return false;
            }
            // Outside the modal case, Tab is set and the event fires even when the key equals the
            // current tab.
            Tab = key;
            Raise(CollectionChange.Tab);
            return true;
        }

        public bool SetDeckMode(bool on)
        {
            // Setting the mode it already has is a no-op, which returns false and raises no event.
            if (DeckMode == on)
            {
                return false;
            }
            DeckMode = on;
            Raise(CollectionChange.DeckMode);
            return true;
        }

        public void CycleView()
        {
            // Cycles grid3 → grid4 → list → grid3. The last branch also catches any grid width
            // other than 3 or 4 (for example after SetGrid(5)) and resets it to three columns.
            if (!ListView && Cols == 3)      { Cols = 4; }
            else if (!ListView && Cols == 4) { ListView = true; }
            else                             { ListView = false; Cols = 3; }
            SaveView();
        }

        public bool SetProView(bool pro)
        {
            if (ListView == pro)
            {
                return false;
            }
            ListView = pro;
            // Leaving list view always lands on the three-column grid. Entering list view keeps
            // Cols, which ViewPrefValue ignores while ListView is true.
            if (!pro)
            {
                Cols = 3;
            }
            SaveView();
            return true;
        }

        public void SetGrid(int cols)
        {
            ListView = false;
            // Any width is accepted here, but ViewPrefValue saves every width other than 4 as
            // "grid3".
            Cols = cols;
            SaveView();
        }

        public string ViewPrefValue => ListView ? "list" : Cols == 4 ? "grid4" : "grid3";

        /// <summary>
        /// Restores a saved preference without saving it again or raising an event. A null or
        /// unknown value gives grid3. "list" also sets Cols to 3.
        /// </summary>
        public void ApplyViewPref(string v)
        {
            ListView = v == "list";
            Cols = v == "grid4" ? 4 : 3;
        }

        /// <summary>
        /// Persists first and then notifies, so listeners that read the stored preference see the
        /// new value.
        /// </summary>
        private void SaveView()
        {
            data.SaveViewPref(ViewPrefValue);
            Raise(CollectionChange.ViewMode);
        }

        public void Back()
        {
            // The info card hook is released before leaving is decided, whether or not a
            // confirmation is shown.
            nav.ReleaseInfoCardHook();
            if (data.HasUnsavedDeckChanges())
            {
                nav.AskLeave(T._TAG("Unsaved changes"),
                    T._TAG("You have unsaved changes in your decks, are you sure you want to leave?"));
            }
            else
            {
                nav.GoHome();
            }
        }

        public void ConfirmLeave()
        {
            nav.GoHome();
        }

        /// <summary>
        /// Returns true only when the first deck is set to be prefilled, a deck step is pending,
        /// there is room for another deck and no deck has ID 0. For example, MaxDecks 5 with two
        /// decks, none with ID 0, gives true. A negative MaxDecks or a full deck list gives false.
        /// </summary>
        public bool ShouldPrefillFirstDeck(ICollection<Deck> decks)
        {
            if (decks == null || !data.FirstDeckPrefilled || !data.DeckStepPending())
            {
                return false;
            }
            int max = data.MaxDecks;
            if (max < 0 || decks.Count >= max)
            {
                return false;
            }
            return !decks.Any(d => d.ID == 0);
        }

        public void BuildCards(IEnumerable<Card> cards)
        {
            Cards = GenerateEvos(cards);
            Raise(CollectionChange.Cards);
        }

        public List<CardInCollection> GenerateEvos(IEnumerable<Card> cards)
        {
            // The states are copied into a new list, so reversing them here leaves
            // RarityConfig.STATES unchanged.
            List<string> evolutionStates = new List<string>(RarityConfig.STATES);
            evolutionStates.Reverse();
            List<CardInCollection> cicollection = new List<CardInCollection>();
            foreach (Card crd in cards)
            {
                var boughtMeteoraSerials = BindSerials(crd, "i", data.ImmortalSerials);
                var boughtRampageSerials = BindSerials(crd, "rp", data.RampageSerials);

                // A card with IsMeteora whose next evolution release time is after data.Now gets
                // one extra level. With LevelMin 1 and LevelMax 3, the loop then runs over levels
                // 1 to 4.
                int maxLevel = crd.IsMeteora && crd.NextEvoReleaseTime > data.Now ? crd.LevelMax + 1 : crd.LevelMax;
                for (int i = crd.LevelMin; i <= maxLevel; i++)
                {
                    foreach (string state in evolutionStates)
                    {
                        if (StateShown(crd, state))
                        {
                            // Only the "i" and "rp" states carry a serial; entries for every other
                            // state keep 0.
                            int serial = 0;
                            if (state.Equals("i"))
                                serial = TakeSerial(boughtMeteoraSerials, i);
                            if (state.Equals("rp"))
                                serial = TakeSerial(boughtRampageSerials, i);
                            cicollection.Add(new CardInCollection(crd, i, state, serial));
                        }
                    }
                }
            }
            return cicollection;
        }

        /// <summary>
        /// Pairs the smallest serials with the highest owned levels. For example, serials [30, 10,
        /// 20] and levels [2, 5] give 10→5 and 20→2, and 30 is unused. Levels left over once the
        /// serials run out stay unbound. A null serial list counts as empty. If no copies are owned
        /// in this state, the map is empty. Dictionary.Add throws if the same serial appears twice.
        /// </summary>
        private static Dictionary<int, int> BindSerials(Card card, string state, Func<int, List<int>> serials)
        {
            var bind = new Dictionary<int, int>();
            if (card.CollectionData.GetOwnedForState(state) > 0)
            {
                List<int> serialsSorted = (serials(card.ID) ?? new List<int>()).OrderBy(s => s).ToList();
                List<int> levelsOwned = card.CollectionData.GetLevelsOwnedForState(state)
                    .OrderByDescending(l => l).ToList();
                foreach (int level in levelsOwned)
                {
                    if (serialsSorted.Count > 0)
                    {
                        int serial = serialsSorted[0];
                        serialsSorted.RemoveAt(0);
                        bind.Add(serial, level);
                    }
                }
            }
            return bind;
        }

        /// <summary>
        /// Takes the last serial found for this level while enumerating the map. Removing it means
        /// a later entry at the same level gets a different serial. When no serial matches, it
        /// returns 0.
        /// </summary>
        private static int TakeSerial(Dictionary<int, int> bind, int level)
        {
            int serial = 0;
            foreach (KeyValuePair<int, int> kv in bind)
            {
                if (kv.Value == level)
                {
                    serial = kv.Key;
                }
            }
            bind.Remove(serial);
            return serial;
        }

        /// <summary>
        /// Returns true unless a rule for the state says otherwise. "i" needs an owned copy. "m1"
        /// needs a Rare or Legendary card, or one of the listed flags, plus every matching skin
        /// unlocked. "m2" and "m3" need a Rare card. "rp" needs the rampage skin and HasRampage.
        /// Any other state is always shown.
        /// </summary>
        private bool StateShown(Card c, string state)
        {
            if (state.Equals("i"))
            {
                if (c.CollectionData.GetOwnedForState("i") <= 0)
                {
                    return false;
                }
            }
            if (state.Equals("m1"))
            {
                if (c.Rarity != RarityConfig.RARITIES.Rare && c.Rarity != RarityConfig.RARITIES.Legendary
                    && !c.IsMeteora && !c.IsLeader && !c.IsOculus && !c.IsNoel && !c.IsMiss)
                {
                    return false;
                }
                if (c.IsMeteora && !data.SkinUnlocked("meteora"))
                {
                    return false;
                }
                if (c.IsLeader && !data.SkinUnlocked("leader"))
                {
                    return false;
                }
                if (c.IsOculus && !data.SkinUnlocked("oculus"))
                {
                    return false;
                }
                if (c.IsNoel && !data.SkinUnlocked("noel"))
                {
                    return false;
                }
                if (c.IsMiss && !data.SkinUnlocked("miss"))
                {
                    return false;
                }
                if (c.Rarity == RarityConfig.RARITIES.Legendary && !data.SkinUnlocked("legendary"))
                {
                    return false;
                }
            }
            if (state.Equals("m2") || state.Equals("m3"))
            {
                if (c.Rarity != RarityConfig.RARITIES.Rare)
                {
                    return false;
                }
            }
            if (state.Equals("rp"))
            {
                if (!data.SkinUnlocked("rampage") || !c.HasRampage)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a one-line text form of the state, for example
        /// "tab=album;deck=False;view=grid3;modalPresets=False;cards=-1". The -1 means BuildCards
        /// has not run yet.
        /// </summary>
        public string Snapshot()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("tab=").Append(Tab).Append(";deck=").Append(DeckMode);
            s.Append(";view=").Append(ViewPrefValue).Append(";modalPresets=").Append(caps.PresetsInModal);
            s.Append(";cards=").Append(Cards == null ? -1 : Cards.Count);
            return s.ToString();
        }

        private void Raise(CollectionChange c)
        {
            Changed?.Invoke(c);
        }

        /// <summary>
        /// Dropping every subscriber turns later Raise calls into no-ops.
        /// </summary>
        public void Dispose()
        {
            Changed = null;
        }
    }
}
