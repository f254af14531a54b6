using System;
using System.Collections.Generic;

namespace UR.Game.Screens.DeckTools {
    /// <summary>
    /// Deck list handling and automatic deck generation: rooms, clans for a room, the clan pick and the
    /// generated cards.
    /// </summary>
    public sealed class DeckToolsPresenter : IDisposable {
        /// <summary>Caps the clan pick.</summary>
        public const int MaxPickedClans = 8;

        private readonly IDeckToolsData data;

        private readonly IDeckToolsHost host;

        /// <summary>Each battle rule's first room; RIFT/TUTORIAL/EVENTS/COLISEUM are skipped.</summary>
        public List<Room> Rooms { get; private set; }

        /// <summary>The picked one; the dropdown’s value.</summary>
        public Room Room { get; private set; }

        /// <summary>The clans answer for the room.</summary>
        public AutoDeckClans Clans { get; private set; }

        /// <summary>The picked clans; cleared on each load and prefilled by the preselection.</summary>
        public List<Clan> Selected { get; } = new List<Clan>();

        public DeckToolsPresenter(IDeckToolsData data, IDeckToolsHost host) {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>The slot’s name: TemporaryName wins, and “*” when the slot is edited.</summary>
        public static string DeckName(Deck d) {
            string name = string.IsNullOrEmpty(d.TemporaryName) ? d.Name : d.TemporaryName;
            return d.IsEdited() ? name + "*" : name;
        }

        public bool HasDecks {
            get {
                Dictionary<int, Deck> decks = this.data.LoadedDecks;
                return decks != null && decks.Count > 0;
            }
        }

        /// <summary>Deck indices, sorted.</summary>
        public List<int> DeckKeys() {
            List<int> result = new List<int>(this.data.LoadedDecks.Keys);
            result.Sort();
            return result;
        }

        public Deck DeckAt(int key) {
            return this.data.LoadedDecks[key];
        }

        /// <summary>True on the selected slot.</summary>
        public bool IsCurrent(int key) {
            return key == this.data.SelectedDeckIndex;
        }

        /// <summary>False when no maximum is known or the limit is reached.</summary>
        public bool CanAddDeck(int count) {
            // With no known maximum, adding is always refused.
            return this.data.MaxDecks.HasValue && count < this.data.MaxDecks.Value;
        }

        public void AskDeleteDeck(Deck d, int key) {
            this.host.Confirm(T._TAG("Delete deck"), T._("Are you sure you want to delete the deck {0}?", DeckName(d)),
                delegate () { this.DeleteConfirmed(d, key); });
        }

        /// <summary>An unsaved deck is dropped locally; a saved one is removed first.</summary>
        public void DeleteConfirmed(Deck d, int key) {
            // An ID of zero or less marks a deck never saved, so there is nothing to remove
            // remotely.
            if (d.ID <= 0) {
                this.DropDeck(key);
                return;
            }
            // The local entry is dropped only in the completion callback; if removal never
            // completes, the deck stays listed.
            this.data.RemoveDeck(d, delegate () { this.DropDeck(key); });
        }

        private void DropDeck(int key) {
            Dictionary<int, Deck> decks = this.data.LoadedDecks;
            if (decks != null) {
                decks.Remove(key);
            }
            this.Raise(DeckToolsChange.DeckList);
        }

        /// <summary>
        /// Which of a format’s criteria the deck misses. Null means no check (the community format).
        /// </summary>
        public static List<Criteria> Failing(DeckFormat f, Deck deck) {
            // The community format (ID -99) has no criteria check, and callers must tell null
            // apart from an empty list, which means every criterion passes.
            if (f.ID == -99) {
                return null;
            }
            List<Criteria> failing = new List<Criteria>();
            foreach (Criteria c in f.Criterias) {
                if (!c.IsDeckGood(deck)) {
                    failing.Add(c);
                }
            }
            return failing;
        }

        /// <summary>Loads the rooms, makes sure the current deck is being edited and picks the room matching the given one.</summary>
        public void StartAutoDeck(Room room) {
            this.data.LoadRooms(delegate () {
                this.host.EnsureEditingCurrentDeck();
                this.Rooms = new List<Room>();
                foreach (BattleRule rule in this.data.BattleRules) {
                    // Only rules with at least one room contribute, and each contributes just its
                    // first room, so the list holds at most one room per rule.
                    if (rule.ID != ModesConfig.RIFT && rule.ID != ModesConfig.TUTORIAL && rule.ID != ModesConfig.EVENTS && rule.ID != ModesConfig.COLISEUM && rule.Rooms != null && rule.Rooms.Count > 0) {
                        this.Rooms.Add(rule.Rooms[0]);
                    }
                }
                // Matched by battle rule, not by room identity, so a room object from elsewhere
                // still selects the list's entry; null when no rule matches or no room is given.
                this.Room = room != null ? this.Rooms.Find(delegate (Room r) { return r.IDBattleRule == room.IDBattleRule; }) : null;
                this.Raise(DeckToolsChange.Rooms);
            });
        }

        /// <summary><c>true</c> when the room changed.</summary>
        public bool PickRoom(Room r) {
            if (this.Room == r) {
                return false;
            }
            this.Room = r;
            return true;
        }

        public void SetRoom(int index) {
            this.Room = this.Rooms[index];
        }

        /// <summary>
        /// Clears the picks, loads the room's clans and preselects before raising Clans; with <c>dropStale</c>
        /// an answer for a room no longer picked is ignored.
        /// </summary>
        public void LoadClans(bool dropStale) {
            // Picks are cleared before the request, so the old selection is gone even if the
            // answer is dropped or never arrives.
            this.Selected.Clear();
            this.Raise(DeckToolsChange.ClansLoading);
            Room asked = this.Room;
            // Room must be set before this call, or reading its ID throws.
            this.data.LoadAutoDeckClans(this.Room.ID, delegate (AutoDeckClans clans) {
                // The room is captured before the request so a late answer can be matched against
                // the current pick; without dropStale, whichever answer arrives last wins.
                if (dropStale && asked != this.Room) {
                    return;
                }
                this.Clans = clans;
                this.Preselect();
                this.Raise(DeckToolsChange.Clans);
            });
        }

        /// <summary>Single bosses count 1 whatever the answer says.</summary>
        private static bool IsSingle(Clan c) {
            return c.GetCodename() == "leader" || c.GetCodename() == "oculus";
        }

        /// <summary>
        /// Picks the non-single clans whose compatible count reaches MinChars / MaxClans, highest first,
        /// up to MaxClans.
        /// </summary>
        private void Preselect() {
            this.Selected.Clear();
            if (this.Clans.MaxClans <= 0) {
                return;
            }
            // Worked example: MinChars 12 over MaxClans 3 gives a threshold of 4; MinChars below 1
            // is raised to 1, so the threshold is never 0. The MaxClans check above guards the
            // division.
            int threshold = (int)Math.Ceiling((float)Math.Max(1, this.Clans.MinChars) / this.Clans.MaxClans);
            List<Clan> ranked = new List<Clan>();
            foreach (Clan c in this.Clans.Clans) {
                // A clan missing from Compatible never qualifies, and single bosses are never
                // preselected even when their count is high.
                if (!IsSingle(c) && this.Clans.Compatible.TryGetValue(c.ID, out int n) && n >= threshold) {
                    ranked.Add(c);
                }
            }
            // Sorts by compatible count, highest first; ties keep no guaranteed order, since
            // List.Sort is unstable.
            ranked.Sort(delegate (Clan a, Clan b) { return this.Clans.Compatible[b.ID].CompareTo(this.Clans.Compatible[a.ID]); });
            for (int i = 0; i < ranked.Count && i < this.Clans.MaxClans; i++) {
                this.Selected.Add(ranked[i]);
            }
        }

        /// <summary>The compatible count; missing reads 0.</summary>
        public int Compatible(Clan c) {
            return this.Clans != null && this.Clans.Compatible.TryGetValue(c.ID, out int n) ? n : 0;
        }

        public bool IsSelected(Clan c) {
            return this.Selected.Contains(c);
        }

        /// <summary>Nothing is added past <see cref="MaxPickedClans"/>.</summary>
        public void ToggleClan(Clan c) {
            if (this.Selected.Contains(c)) {
                this.Selected.Remove(c);
            } else if (this.Selected.Count < MaxPickedClans) {
                this.Selected.Add(c);
            }
            this.Raise(DeckToolsChange.Selection);
        }

        public bool CanGenerate {
            get {
                int total = 0;
                foreach (Clan c in this.Selected) {
                    total += IsSingle(c) ? 1 : this.Compatible(c);
                }
                // Reads Clans.MaxClans and MinChars, so Clans must be loaded; single bosses add 1
                // to the total instead of their compatible count.
                return this.Selected.Count > 0 && this.Selected.Count <= this.Clans.MaxClans && total >= this.Clans.MinChars;
            }
        }

        /// <summary>"picked / max"; empty without a room or loaded clans.</summary>
        public string SelectionCount {
            get {
                return this.Room != null && this.Clans != null && this.Clans.MaxClans > 0
                    ? this.Selected.Count + " / " + this.Clans.MaxClans : "";
            }
        }

        public bool OverSelected {
            // Can be true when the preselection or toggles exceed MaxClans, since ToggleClan caps
            // at MaxPickedClans rather than MaxClans.
            get { return this.Clans != null && this.Selected.Count > this.Clans.MaxClans; }
        }

        /// <summary>The picked clan names in pick order, comma-separated.</summary>
        public string SelectedNames {
            get {
                string s = "";
                foreach (Clan c in this.Selected) {
                    s += (s.Length > 0 ? ", " : "") + c.Name;
                }
                return s;
            }
        }

        /// <summary>
        /// Room must be set; the clan IDs are sent in pick order.
        /// </summary>
        public void Generate() {
            List<int> ids = new List<int>();
            foreach (Clan c in this.Selected) {
                ids.Add(c.ID);
            }
            this.data.Generate(this.Room.ID, ids.ToArray(), delegate (List<CardInDeck> cards, string error) {
                // A null card list means failure; the previous Generated list is kept.
                if (cards == null) {
                    this.host.Alert(T._TAG("Error"), error);
                    return;
                }
                this.Generated = cards;
                this.Raise(DeckToolsChange.Generated);
            });
        }

        public string Snapshot() {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("rooms=").Append(this.Rooms != null ? this.Rooms.Count.ToString() : "-");
            s.Append(";room=").Append(this.Room != null ? this.Room.ID.ToString() : "-");
            s.Append(";clans=").Append(this.Clans != null ? this.Clans.Clans.Count.ToString() : "-");
            s.Append(";selected=");
            for (int i = 0; i < this.Selected.Count; i++) {
                if (i > 0) {
                    s.Append(',');
                }
                s.Append(this.Selected[i].ID);
            }
            s.Append(";generated=").Append(this.Generated != null ? this.Generated.Count.ToString() : "-");
            return s.ToString();
        }

        public List<CardInDeck> Generated { get; private set; }

        public event Action<DeckToolsChange> Changed;

        private void Raise(DeckToolsChange c) {
            Action<DeckToolsChange> handler = this.Changed;
            if (handler != null) {
                handler(c);
            }
        }

        public void Dispose() {
            // Dropping subscribers stops late load callbacks from reaching a disposed view; the
            // callbacks themselves still run.
            this.Changed = null;
        }
    }
}
