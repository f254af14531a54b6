/*
 * Tests of the deck presenters: the loaded decks, the deck picker, the deck builder, auto-deck,
 * presets and formats. Each presenter runs against small hand-written fakes that record their
 * calls. Some fakes answer at once; others keep the completion callback so the test can decide
 * when the server has answered. A second group drives the running program from Home into the
 * collection. It captures console output, where the server's log lines are written, and checks
 * both those lines and the UI.
 */
extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UR.Game.Screens.Deckbuilder;
using UR.Game.Screens.Decks;
using UR.Game.Screens.DecksModal;
using UR.Game.Screens.DeckTools;
using UR.Game.Screens.FormatInfos;
using UR.Game.Screens.Formats;
using UR.Game.Screens.Presets;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 5, decks: the loaded decks, the deck picker, the deck builder, auto-deck, presets and formats.</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class DecksTests
    {
        /// <summary>
        /// Raw dictionary for a Data, built from key and value pairs.
        /// </summary>
        static Dictionary<string, object> O(params (string k, object v)[] kv) => kv.ToDictionary(p => p.k, p => p.v);
        /// <summary>
        /// A deck as the server sends it. A cards count of 0 or more fills Cards with level-1 slots
        /// numbered from 1, while the default -1 leaves Cards as the Data gives it.
        /// </summary>
        static Deck SavedDeck(long id, string name = "d", bool current = false, int cards = -1)
        {
            var d = new Deck(new Data(O(("id", id), ("name", name), ("isCurrent", current))));
            if (cards >= 0) d.Cards = Enumerable.Range(1, cards).Select(i => Slot(i, 1)).ToList();
            return d;
        }
        /// <summary>
        /// A deck slot for card id, whose card spans levels 1 to 5, at the given level and state.
        /// </summary>
        static CardInDeck Slot(int id, int level, string state = "") =>
            new CardInDeck(new Card(new Data(O(("id", id), ("levelMin", 1), ("levelMax", 5))))) { Level = level, State = state };
        /// <summary>
        /// A clan whose display name is its code name in upper case.
        /// </summary>
        static Clan MakeClan(int id, string codeName) => new Clan(new Data(O(("id", id), ("codeName", codeName), ("name", codeName.ToUpperInvariant()))));
        /// <summary>
        /// Each criterion is written "name=value": the part before '=' is its name, the part after
        /// is parsed as a long, and the whole text is its description. For example,
        /// "min_characters=8" gives name min_characters and value 8.
        /// </summary>
        static DeckFormat Format(int id, string name, params string[] criteria)
        {
            var list = criteria.Select(c => (object)O(("name", c.Split('=')[0]), ("value", long.Parse(c.Split('=')[1])), ("description", c))).ToList();
            return new DeckFormat(new Data(O(("id", id), ("name", name), ("criterias", list))));
        }

        // ---- Loaded decks ----

        sealed class DecksServices : IDecksServices
        {
            public readonly List<string> Calls = new List<string>();
            public List<Deck> Server = new List<Deck>();
            public Action Selected;
            public bool SiteLinks { get; set; }
            public void OpenSiteCollection() => Calls.Add("site");
            /// <summary>
            /// Answers at once with the Server list.
            /// </summary>
            public void GetDecks(Action<List<Deck>> done) { Calls.Add("get"); done(Server); }
            public void RefreshPinnedFormat() { }
            /// <summary>
            /// Three decks at most, so a fourth NewDeck hits the limit.
            /// </summary>
            public int MaxDecks { get; set; } = 3;
            public void AlertTooManyDecks(int max) => Calls.Add("tooMany" + max);
            public void EditSelectedDeck() => Calls.Add("edit");
            public void EditNewDeck() => Calls.Add("new");
            /// <summary>
            /// Keeps the completion so the test can confirm the selection later.
            /// </summary>
            public void SelectDeck(Deck deck, Action done) => Selected = done;
            public void ShowAutoDeck() { }
        }

        [Fact]
        public void DecksAreKeyedFromOneNewKeysPassTheHighestAndTheLimitHolds()
        {
            var services = new DecksServices { Server = new List<Deck> { SavedDeck(40, current: true), SavedDeck(41), SavedDeck(42) } };
            var decks = new DecksPresenter(services);
            decks.LoadDecks();
            // Loading a second time sends no server call and adds no keys, as the single "get" in
            // the calls shows.
            decks.LoadDecks();
            // Keys start at 1. Deck 40's current flag selects nothing.
            Assert.Equal("decks=1,2,3 selected=-1", decks.Snapshot());
            // Three decks already fill the limit of 3, so this raises tooMany3 and adds no deck.
            decks.NewDeck();
            decks.LoadedDecks.Remove(2);
            // With key 2 removed, the new key goes past the highest one, 3, and the new deck is
            // selected.
            decks.NewDeck();
            Assert.Equal("decks=1,3,4 selected=4", decks.Snapshot());

            // Every deck here is named "d", so this new instance is found by its ID, 42, at key 3.
            decks.EditDeck(SavedDeck(42));
            Assert.Equal(3, decks.SelectedDeckIndex);
            decks.LoadedDecks[3].TemporaryCharacters = new List<CardInDeck> { Slot(7, 2), Slot(7, 2), Slot(7, 3), Slot(7, 2, "p") };
            // Only the two level-2 slots with an empty state count; the level-3 slot and the
            // level-2 slot in state "p" do not.
            Assert.Equal(2, decks.GetCardCountInCurrentDeck(7, 2, ""));

            var added = SavedDeck(41);
            services.MaxDecks = 9;
            decks.AddDeck(added);
            // Until the server confirms the selection, the old current deck keeps its flag.
            Assert.True(decks.LoadedDecks[1].IsCurrent);
            services.Selected();
            // After the confirmation, only the added deck, key 5, is current.
            Assert.Equal(new[] { 5 }, decks.LoadedDecks.Where(kv => kv.Value.IsCurrent).Select(kv => kv.Key));
            Assert.Equal("get,tooMany3,new,edit", string.Join(",", services.Calls));
        }

        // ---- Deck picker ----

        sealed class ModalHost : IDecksModalHost
        {
            public List<DeckRow> Rows = new List<DeckRow>();
            public readonly List<string> Calls = new List<string>();
            public Action Yes, Removed;
            public List<DeckRow> LoadedDecks() => Rows;
            public int MaxDecks => 3;
            public void HideModal() => Calls.Add("hide");
            public void Play() => Calls.Add("play");
            /// <summary>
            /// Fetches and completes at once.
            /// </summary>
            public void FetchCharacters(DeckRow deck, Func<bool> stillShown, Action done) { Calls.Add("fetch"); done(); }
            /// <summary>
            /// Keeps the completion so the test decides when the server has removed the deck.
            /// </summary>
            public void RemoveDeck(DeckRow deck, Action done) { Calls.Add("remove"); Removed = done; }
            /// <summary>
            /// Drops every row with that key, as the loaded list would.
            /// </summary>
            public void DropLoaded(int key) { Calls.Add("drop" + key); Rows.RemoveAll(r => r.Key == key); }
            /// <summary>
            /// Keeps the yes action so the test can confirm.
            /// </summary>
            public void ConfirmDelete(string titleKey, string textKey, string literalName, Action yes) { Calls.Add("confirm:" + literalName); Yes = yes; }
        }

        [Fact]
        public void ThePickerFiltersByNameKeepsTheCurrentDeckAndDropsADeletedOneAfterTheServer()
        {
            var host = new ModalHost { Rows = {
                new DeckRow { Key = 1, Name = "Rush", Current = true, Id = 10 },
                new DeckRow { Key = 2, Name = "Slow rush", Id = 11, NeedsCharacters = true },
                new DeckRow { Key = 3, Name = null },
            } };
            var modal = new DecksModalPresenter(host);
            var picked = new List<int>();
            modal.Show(picked.Add, null);
            modal.SetQuery("RUSH");
            // The query matches names ignoring case and the row with no name is left out. The
            // count shows all three of the three allowed, so CanCreate is false.
            Assert.Equal("count=3/3|query=RUSH|1:Rush(on)|2:Slow rush", modal.Snapshot());
            Assert.False(modal.CanCreate);

            modal.Edit(host.Rows[0]);
            modal.Play(host.Rows[0]);
            modal.Edit(host.Rows[1]);
            // Editing the current deck only hides the picker. Playing hides it and plays, and
            // editing the other deck hides it and reports key 2.
            Assert.Equal(new[] { 2 }, picked);

            modal.AskDelete(host.Rows[0]);
            // Asking to delete the current deck shows no confirmation.
            Assert.Null(host.Yes);
            modal.AskDelete(host.Rows[1]);
            host.Yes();
            // The saved deck stays listed until the server's answer.
            Assert.Equal(3, modal.Count);                    // waits for the server
            host.Removed();
            // Key 2 is gone, so this row is now key 3, which has no Id. It is dropped at once,
            // with no server call, and its missing name is confirmed as empty.
            modal.AskDelete(host.Rows[1]);                   // the unsaved row (no Id)
            host.Yes();
            Assert.Equal("hide,hide,play,hide,confirm:Slow rush,remove,drop2,confirm:,drop3", string.Join(",", host.Calls));
            Assert.Equal("count=1/3|query=RUSH|1:Rush(on)", modal.Snapshot());

            var row = new DeckRow { NeedsCharacters = true };
            int done = 0;
            modal.LoadCharacters(row, () => true, () => done++);
            modal.LoadCharacters(row, () => true, () => done++);
            // A second load for the same row does not run its completion again.
            Assert.Equal(1, done);
        }

        // ---- Deck builder ----

        sealed class BuilderDecks : IDeckbuilderDecks
        {
            public Dictionary<int, Deck> Loaded { get; set; }
            public int SelectedIndex { get; set; } = -1;
            public readonly List<string> Calls = new List<string>();
            public void ShowSelection() { }
            public void HideSelection() { }
            /// <summary>
            /// Records the deck's name, then selects the key that holds this very deck instance.
            /// </summary>
            public void Edit(Deck deck) { Calls.Add("edit:" + deck.Name); SelectedIndex = Loaded.First(kv => kv.Value == deck).Key; }
            public void NewDeck() => Calls.Add("new");
        }

        sealed class BuilderHost : IDeckbuilderHost
        {
            public List<Deck> Server = new List<Deck>();
            public readonly List<string> Calls = new List<string>();
            public Action Removed;
            public long Now { get; set; }
            public void Tap(string name, string context = null) => Calls.Add(name);
            public void GetDecks(Action<List<Deck>> done) => done(Server);
            /// <summary>
            /// Records the deck ID and answers at once with one level-1 slot.
            /// </summary>
            public void GetDeckCharacters(long deckId, Action<List<CardInDeck>> done) { Calls.Add("chars" + deckId); done(new List<CardInDeck> { Slot(1, 1) }); }
            public void RemoveDeck(Deck deck, Action done) => Removed = done;
            public void RefreshPinnedFormat() { }
            /// <summary>
            /// Records the alert's arguments joined with '/'.
            /// </summary>
            public void Alert(string titleKey, string textKey, params object[] args) => Calls.Add("alert:" + string.Join("/", args));
        }

        [Fact]
        public void OpeningWithoutASelectionFetchesTheDecksAndEditsTheCurrentOneOnceItsCardsArrive()
        {
            var decks = new BuilderDecks();
            var host = new BuilderHost { Server = new List<Deck> { SavedDeck(5, "a"), SavedDeck(6, "b", current: true) } };
            // With no selection and no loaded decks, Open fetches the decks and edits the current
            // one, b. It asks for b's characters first, as the first recorded call shows.
            new DeckbuilderPresenter(decks, host).Open();
            Assert.Equal("edit:b", string.Join(",", decks.Calls));
            Assert.Equal("chars6", host.Calls[0]);
            // The server list is keyed from 1, so b, the second deck, has key 2.
            Assert.Equal(2, decks.SelectedIndex);

            var empty = new BuilderDecks { Loaded = new Dictionary<int, Deck>() };
            // An already loaded dictionary, even an empty one, is not fetched again: Open starts a
            // new deck.
            new DeckbuilderPresenter(empty, host).Open();
            Assert.Equal("new", empty.Calls.Single());
        }

        [Fact]
        public void CardsAreAddedUpToTheOwnedCopiesAndAnEvolutionStillToComeIsRefused()
        {
            var deck = SavedDeck(5, "a", cards: 0);
            var decks = new BuilderDecks { Loaded = new Dictionary<int, Deck> { { 1, deck } }, SelectedIndex = 1 };
            var host = new BuilderHost { Now = 100 };
            var builder = new DeckbuilderPresenter(decks, host);
            // Card 7 has levels 1 to 3 and its next evolution is released at 200.
            var card = new Card(new Data(O(("id", 7), ("levelMin", 1), ("levelMax", 3), ("isMeteora", true), ("nextEvoReleaseTime", 200L))));
            // The last argument is the number of owned copies, 2 here.
            Assert.True(builder.Add(card, 1, "", 2));
            Assert.True(builder.Add(card, 1, "", 2));
            Assert.False(builder.Add(card, 1, "", 2));       // both owned copies are in
            Assert.False(builder.Add(card, 2, "", 2));       // a level not released yet
            host.Now = 300;
            // At 300 that evolution is out, so the level-2 copy is accepted.
            Assert.True(builder.Add(card, 2, "", 2));
            // A card with ID 0 is refused.
            Assert.False(builder.Add(new Card(0), 1, "", 2));
            // Three cards are in the temporary list. The star on the name marks unsaved changes,
            // and the saved cards are still 0.
            Assert.Equal("editing=1;name=a*;temp=3;cards=0;stars=0", builder.Snapshot());

            decks.SelectedIndex = 0;
            // Selected index 0 holds no deck, so nothing can be added.
            Assert.False(builder.Add(card, 3, "", 2));
            Assert.True(builder.HasUnsavedChanges());
        }

        [Fact]
        public void ACollectionCopyRemovesTheDeckCardOfItsLevelAndState()
        {
            var deck = SavedDeck(5, "a", cards: 0);
            var decks = new BuilderDecks { Loaded = new Dictionary<int, Deck> { { 1, deck } }, SelectedIndex = 1 };
            var host = new BuilderHost();
            var builder = new DeckbuilderPresenter(decks, host);
            var card = new Card(new Data(O(("id", 7), ("levelMin", 1), ("levelMax", 3))));
            builder.Add(card, 2, "", 2);
            // The collection copy must match the deck card's level, so level 1 removes nothing.
            Assert.False(builder.Remove(new CardInCollection(card, 1, "")));
            Assert.True(builder.Contains(new CardInCollection(card, 2, "")));
            Assert.True(builder.Remove(new CardInCollection(card, 2, "")));
            Assert.Empty(deck.TemporaryCharacters);
            // Only the successful add and remove are tapped.
            Assert.Equal("card_added,card_removed", string.Join(",", host.Calls));
        }

        [Fact]
        public void SavingNeedsEightCardsAndRevertingAnUneditedDeckEmptiesIt()
        {
            var deck = SavedDeck(5, "a", cards: 7);
            var decks = new BuilderDecks { Loaded = new Dictionary<int, Deck> { { 2, deck } }, SelectedIndex = 2 };
            var host = new BuilderHost();
            var builder = new DeckbuilderPresenter(decks, host);
            // Seven cards are one short of eight, so nothing is saved.
            Assert.Null(builder.DeckToSave());
            // The alert carries the required 8 and the 1 card missing.
            Assert.Equal("alert:8/1", host.Calls[1]);
            deck.TemporaryCharacters.Add(Slot(30, 2));
            // With the eighth card the deck itself is returned for saving.
            Assert.Same(deck, builder.DeckToSave());

            builder.Count(2); builder.Count(3);
            builder.ChangeLevel(deck.TemporaryCharacters[0], 5);
            // After Count(2), Count(3) and the first card set to level 5, the totals read 2 cards
            // and 9 stars.
            Assert.Equal((2, 9), (builder.CardsCount, builder.StarsCount));

            builder.Revert();
            // The first revert goes back to the seven saved cards.
            Assert.Equal(7, deck.TemporaryCharacters.Count);
            builder.Revert();
            // The deck is now unedited, so a second revert empties it.
            Assert.Empty(deck.TemporaryCharacters);

            int then = 0;
            builder.Delete(() => then++);
            host.Removed();
            // The deck leaves Loaded only when the server confirms, and the completion runs once.
            Assert.Empty(decks.Loaded);
            Assert.Equal(1, then);
        }

        // ---- Auto-deck ----

        sealed class ToolsData : IDeckToolsData
        {
            public Dictionary<int, Deck> LoadedDecks { get; set; } = new Dictionary<int, Deck>();
            public int SelectedDeckIndex { get; set; }
            public int? MaxDecks { get; set; }
            public Action Removed;
            public void RemoveDeck(Deck d, Action done) => Removed = done;
            public List<BattleRule> BattleRules { get; set; } = new List<BattleRule>();
            /// <summary>
            /// Rooms are loaded at once.
            /// </summary>
            public void LoadRooms(Action done) => done();
            public readonly List<(long room, Action<AutoDeckClans> done)> ClanCalls = new List<(long, Action<AutoDeckClans>)>();
            /// <summary>
            /// The room and the completion are kept, so that answers can arrive late or out of
            /// order.
            /// </summary>
            public void LoadAutoDeckClans(long roomId, Action<AutoDeckClans> done) => ClanCalls.Add((roomId, done));
            public Action<List<CardInDeck>, string> Generated;
            public int[] GeneratedFor;
            /// <summary>
            /// Records the clan IDs sent and keeps the completion.
            /// </summary>
            public void Generate(long roomId, int[] clanIds, Action<List<CardInDeck>, string> done) { GeneratedFor = clanIds; Generated = done; }
        }

        sealed class ToolsHost : IDeckToolsHost
        {
            public readonly List<string> Calls = new List<string>();
            public void EnsureEditingCurrentDeck() => Calls.Add("ensure");
            /// <summary>
            /// Every confirmation says yes at once.
            /// </summary>
            public void Confirm(string titleKey, string text, Action yes) => yes();
            public void Alert(string titleKey, string text) => Calls.Add("alert:" + text);
        }

        /// <summary>
        /// A battle rule whose rooms each carry their own ID and the rule's ID.
        /// </summary>
        static BattleRule Rule(int id, params int[] rooms) => new BattleRule(new Data(O(("id", id),
            ("rooms", rooms.Select(r => (object)O(("id", (long)r), ("idBattleRule", id))).ToList()))));

        [Fact]
        public void AutoDeckOffersOneRoomPerPlayableRulePreselectsTheBestClansAndDropsAStaleAnswer()
        {
            // Rule 20 has no rooms.
            var data = new ToolsData { BattleRules = { Rule(ModesConfig.EFC, 100, 101), Rule(ModesConfig.RIFT, 200), Rule(20), Rule(21, 300) } };
            var tools = new DeckToolsPresenter(data, new ToolsHost());
            tools.StartAutoDeck(new Room(new Data(O(("id", 999L), ("idBattleRule", 21)))));
            // The offered rooms are 100, the first room of the EFC rule, and 300 for rule 21; the
            // RIFT rule is not offered.
            Assert.Equal(new long[] { 100, 300 }, tools.Rooms.Select(r => r.ID));
            // Room 999 is not listed, so its rule, 21, picks room 300.
            Assert.Equal(300, tools.Room.ID);

            Clan a = MakeClan(1, "a"), b = MakeClan(2, "b"), c = MakeClan(3, "c"), leader = MakeClan(4, "leader"), d = MakeClan(5, "d");
            tools.LoadClans(true);
            tools.SetRoom(0);
            tools.LoadClans(true);
            data.ClanCalls[0].done(new AutoDeckClans { MaxClans = 9, MinChars = 1, Clans = { a } , Compatible = { { 1, 50 } } });
            // The first answer is for room 300, which was left, so it is dropped.
            Assert.Null(tools.Clans);                        // the answer for the room left
            // MinChars 12 over 2 clans: a clan needs at least 6 compatible characters
            data.ClanCalls[1].done(new AutoDeckClans { MaxClans = 2, MinChars = 12, Clans = { a, b, c, leader, d }, Compatible = { { 1, 6 }, { 2, 9 }, { 3, 5 }, { 4, 40 }, { 5, 7 } } });
            // Clans a (6), b (9) and d (7) reach the minimum of 6, and the two best, b and d, are
            // preselected.
            Assert.Equal("rooms=2;room=100;clans=5;selected=2,5;generated=-", tools.Snapshot());
            Assert.True(tools.CanGenerate);

            tools.ToggleClan(b);
            tools.ToggleClan(leader);
            Assert.False(tools.CanGenerate);                 // 7 + 1 for the single boss, under 12
            tools.ToggleClan(a);
            // d, leader and a make three clans, over the maximum of 2.
            Assert.True(tools.OverSelected);
            Assert.False(tools.CanGenerate);

            tools.Generate();
            // The clan IDs are sent in the order they were selected: d, which stayed, then leader,
            // then a.
            Assert.Equal(new[] { 5, 4, 1 }, data.GeneratedFor);
            data.Generated(null, "no luck");
            // A failed generation leaves no result.
            Assert.Null(tools.Generated);
        }

        [Fact]
        public void AnUnsavedDeckIsDroppedAtOnceAndASavedOneAfterTheServer()
        {
            var data = new ToolsData { LoadedDecks = { { 1, new Deck() }, { 2, SavedDeck(9) } } };
            var tools = new DeckToolsPresenter(data, new ToolsHost());
            tools.AskDeleteDeck(data.LoadedDecks[1], 1);
            tools.AskDeleteDeck(data.LoadedDecks[2], 2);
            // The unsaved deck at key 1 went at once; the saved one waits for the server.
            Assert.Equal(new[] { 2 }, tools.DeckKeys());
            data.Removed();
            Assert.False(tools.HasDecks);
            Assert.False(tools.CanAddDeck(0));              // no known maximum
            data.MaxDecks = 1;
            Assert.True(tools.CanAddDeck(0));
            // Failing returns null for an empty deck checked against a format whose only criterion
            // asks for at least 8 characters.
            Assert.Null(DeckToolsPresenter.Failing(Format(-99, "community", "min_characters=8"), new Deck()));
        }

        // ---- Presets ----

        sealed class PresetsData : IPresetsData
        {
            public readonly List<PresetsQuery> Queries = new List<PresetsQuery>();
            public Action<List<Preset>, bool, string> Pending;
            public Action CopyDone, CopyFailed;
            public void LoadFormats(Action<List<DeckFormat>> done) { }
            /// <summary>
            /// Records the query and keeps the callback, which takes the rows, whether more follow,
            /// and an error.
            /// </summary>
            public void List(PresetsQuery q, Action<List<Preset>, bool, string> done) { Queries.Add(q); Pending = done; }
            public void Like(int presetId, Action<int, bool> done) { }
            public void Copy(int presetId, string deckName, Action done, Action failed) { CopyDone = done; CopyFailed = failed; }
            /// <summary>
            /// The signed-in player's ID, which a mine query carries.
            /// </summary>
            public int MyPlayerId => 77;
            public string ClanName(int id) => "clan" + id;
            public List<Clan> Clans { get; set; } = new List<Clan>();
            /// <summary>
            /// Card 2 has no name.
            /// </summary>
            public string CardName(int id) => id == 2 ? null : "card" + id;
        }

        sealed class PresetsNav : IPresetsNav
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// When false, the table is gone and answers must not add rows.
            /// </summary>
            public bool TableAlive { get; set; } = true;
            public void HideModal() { }
            public void ShowPublish() { }
            public void ShowProfile(Player author) { }
            public void OpenPreset(Preset p) { }
            public void ChooseCreator(int current) { }
            public void ChooseClan(int slot, string titleKey, List<Clan> clans, int current) => Calls.Add("clan" + slot + "@" + current);
            public void Alert(string titleKey, string textKey, string arg) => Calls.Add("alert:" + arg);
            public void AskDeckName(string initial) => Calls.Add("name:" + initial);
            public void Copied() => Calls.Add("copied");
        }

        /// <summary>
        /// A preset with its ID, name, star sum and missing card IDs, plus an author name when one
        /// is given.
        /// </summary>
        static Preset P(int id, string name, int stars = 0, string author = null, params int[] missing)
        {
            var d = O(("id", id), ("name", name), ("starSum", stars), ("missingCharacters", missing.Select(m => (object)m).ToList()));
            if (author != null) d["player"] = O(("name", author));
            return new Preset(new Data(d));
        }

        [Fact]
        public void PresetPagesAdvanceOnlyOnSuccessOneRequestAtATimeWithoutRepeatedRows()
        {
            var data = new PresetsData();
            var nav = new PresetsNav();
            var presets = new PresetsPresenter(data, nav);
            presets.CreatorPicked(1);
            // The request for page 0 is still in flight.
            presets.LoadNext();                              // dropped: one is in flight
            data.Pending(new List<Preset> { P(1, "a"), P(2, "b") }, true, null);
            presets.LoadNext();
            // A failed page keeps its error and does not move the page on.
            data.Pending(null, true, "down");
            Assert.Equal("down", presets.LoadError);
            presets.LoadNext();
            // Post 2 is already listed and is skipped, so three rows remain.
            data.Pending(new List<Preset> { P(2, "b"), P(3, "c") }, false, null);
            // Pages 0, 1, and 1 again after the failure.
            Assert.Equal(new[] { 0, 1, 1 }, data.Queries.Select(q => q.Page));
            Assert.Equal(77, data.Queries[0].Player);
            Assert.Equal("rows=3;page=2;more=False;clans=0,0;format=0;mine=True;query=;sort=Date desc;loading=False;copying=False", presets.Snapshot());

            presets.LoadNext();
            nav.TableAlive = false;
            data.Pending(new List<Preset> { P(4, "d") }, false, null);
            // With the table gone, the answer adds no rows and leaves loading off.
            Assert.Equal(3, presets.Rows.Count);
            Assert.False(presets.Loading);
        }

        [Fact]
        public void AFilterPickedWhileAPageLoadsReloadsAndDropsTheOldPage()
        {
            var data = new PresetsData();
            var presets = new PresetsPresenter(data, new PresetsNav());
            presets.Reload();
            var stale = data.Pending;
            // Picking a format while page 0 loads sends a new query for format 3.
            presets.PickFormat(3);
            Assert.Equal(3, data.Queries.Last().Format);
            // The old query's answer is dropped.
            stale(new List<Preset> { P(1, "old") }, true, null);
            data.Pending(new List<Preset> { P(2, "new") }, false, null);
            Assert.Equal(new[] { 2 }, presets.Rows.Select(p => p.ID));
            Assert.Equal(1, presets.Page);
        }

        [Fact]
        public void PresetSortsOnServerColumnsReloadWhileLocalColumnsSortTheLoadedRows()
        {
            var data = new PresetsData();
            var presets = new PresetsPresenter(data, new PresetsNav());
            presets.Reload();
            data.Pending(new List<Preset> { P(1, "Alpha", 5, "zed"), P(2, "beta", 9), P(3, "Gamma", 7, "Al") }, false, null);
            presets.SortBy(PresetsCol.Stars);
            Assert.Single(data.Queries);
            // Stars is a local column: no query is sent, and rows are sorted by stars, highest
            // first (9, 7, 5).
            Assert.Equal(new[] { 2, 3, 1 }, presets.Visible().Select(p => p.ID));
            presets.SetQuery("AL");
            presets.SortBy(PresetsCol.Stars);
            // The query matches a name or an author ignoring case, which keeps Alpha (1) and the
            // preset by Al (3). A second click on Stars reverses to ascending.
            Assert.Equal(new[] { 1, 3 }, presets.Visible().Select(p => p.ID));

            presets.SortBy(PresetsCol.Name);
            // Name is a server column: each click sends a query, first ascending, then descending.
            data.Pending(new List<Preset>(), false, null);
            presets.SortBy(PresetsCol.Name);
            Assert.Equal(new[] { ("name", "asc"), ("name", "desc") }, data.Queries.Skip(1).Select(q => (q.SortBy, q.OrderBy)));
        }

        [Fact]
        public void ClanPicksAreOneBasedAndACopyListsTheMissingCardsOrAsksANameOnce()
        {
            var data = new PresetsData { Clans = new List<Clan> { MakeClan(4, "x"), MakeClan(8, "y") } };
            var nav = new PresetsNav();
            var presets = new PresetsPresenter(data, nav);
            presets.ClanPicked(2, data.Clans, 2);
            // Clan picks are one-based, so pick 2 is the second clan, ID 8.
            Assert.Equal(8, data.Queries.Last().Clan2);
            presets.PickClan(2);
            presets.PickClan(1);
            presets.ClanPicked(2, data.Clans, 0);
            // A pick of 0 clears slot 2.
            Assert.Null(presets.ClanLabel(2));

            // Cards 1 and 3 are missing and alerted; card 2 has no name and is left out.
            presets.Copy(P(1, "lacking", 0, null, 1, 2, 3));
            presets.Copy(P(2, "mine"));
            presets.DeckNamed("copy");
            // A copy is already running, so the second name is ignored.
            presets.DeckNamed("again");
            // This copy is also ignored while the first one runs.
            presets.Copy(P(2, "mine"));
            data.CopyDone();
            Assert.Equal("clan2@2,clan1@0,alert:card1, card3,name:mine,copied", string.Join(",", nav.Calls));
        }

        /// <summary>
        /// Each row gives the stamp, the text expected and whether that text is a key. Stamp 0
        /// gives no text.
        /// </summary>
        [Theory]
        [InlineData(0L, "", false)]
        [InlineData(10L, "Today", true)]
        [InlineData(9L, "Yesterday", true)]
        [InlineData(8L, "08/03/26", false)]
        public void APresetDateReadsTodayYesterdayOrTheShortDate(long ts, string text, bool isKey)
        {
            var today = new DateTime(2026, 3, 10);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                // Stamp t maps to day t of the test's month at 18:00, and today is day 10. The
                // invariant culture fixes the short-date form.
                Assert.Equal(text, PresetsPresenter.WhenText(ts, today, t => new DateTime(2026, 3, (int)t, 18, 0, 0), out bool key));
                Assert.Equal(isKey, key);
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        // ---- From the program's start (signed in as the start tests are, from Home and back) ----

        /// <summary>The Player's commands from Home, then frames until the server's log holds the text (at most 20 s); the
        /// log of the calls. The collection's deck panel is opened first when asked (the decks are then loaded).</summary>
        static string Play(bool deckPanel, string until, params string[] lines)
        {
            StartTests.SignIn();
            // Waits up to 30 s for Home's Collection entry.
            for (var end = DateTime.UtcNow.AddSeconds(30); Driver.Find("Collection") == null && DateTime.UtcNow < end; ) Driver.Frame();
            var console = Console.Out;
            var log = new StringWriter();
            // Console output, where the server's log lines are written, is captured until the
            // finally block restores it.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                Driver.Run("click Collection");
                Driver.Run("wait 1s");
                CloseModal();
                Driver.Run("click @Group-View-Collection Album");
                // A visible Rename button means the deck panel is open already.
                if (deckPanel && Driver.Find("@Group-View-Collection Rename") == null) { Driver.Run("click dk-toggle"); Driver.Run("wait 1s"); }
                foreach (var line in lines) Driver.Run(line);
                // Frames run until the log holds the text or 20 s have passed.
                for (var end = DateTime.UtcNow.AddSeconds(20); !log.ToString().Contains(until) && DateTime.UtcNow < end; ) Driver.Frame();
                Driver.Run("wait 0.5s");
                return log.ToString();
            }
            finally { Console.SetOut(console); }
        }

        static void CloseModal()
        {
            if (Driver.Find("@SiteModal sh-close") != null) Driver.Run("click @SiteModal sh-close");
        }

        static void BackHome()
        {
            CloseModal();
            if (Driver.Find("poll-hero-close") != null) Driver.Run("click poll-hero-close");
            Driver.Run("click Home");
            Driver.Run("wait 2s");
            // the deck name's field keeps the focus and stays the first focus of the keys once its popup is gone (the
            // closed sheet still counts as shown here): dropped, so that the fight's keys of the start tests reach its hand
            foreach (var d in UnityEngine.UIElements.UIDocument.Live) (d.rootVisualElement?.panel?.focusController?.focusedElement as UnityEngine.UIElements.VisualElement)?.Blur();
            // Focus starts over on a fresh element.
            NewUI.UINavMng.FocusInitial(new UnityEngine.UIElements.VisualElement());
        }

        /// <summary>
        /// n adds from the collection to the deck, each followed by "wait 10".
        /// </summary>
        static string[] AddCards(int n) => Enumerable.Repeat(new[] { "click @Group-View-Collection + Deck", "wait 10" }, n).SelectMany(l => l).ToArray();

        [Fact]
        public void ARowOfThePublicPresetsOpensThatPresetWithItsCardsAndCopy()
        {
            var log = Play(false, "presets.get", "click Presets", "waitfor @SiteModal Quiet Garden 10", "wait 0.5s", "click @SiteModal Quiet Garden");
            try
            {
                // Opening the row asked the server for preset 702.
                Assert.Contains("[server] presets.get {\"id\":702}", log);
                Assert.NotNull(Driver.Find("@Group-View-Collection Copy"));
                Assert.Contains("\"Rowan\"", Driver.Screen("3D texts"));
            }
            finally { BackHome(); }
        }

        [Fact]
        public void ASavedDeckHeaderLosesItsUnsavedMark()
        {
            var lines = new[] { "click @Group-View-Collection Load", "wait 1s", "click @SiteModal Harbor Starter", "wait 1s" }
                .Concat(AddCards(5)).Append("click @Group-View-Collection Save").ToArray();
            var log = Play(true, "collections.saveDeck", lines);
            try
            {
                // Five cards are added to the loaded deck before it is saved, and the save keeps
                // the deck's name and ID 501.
                Assert.Contains("\"name\":\"Harbor Starter\",\"id\":501}", log);
                // The deck header shows the name without the star that marks unsaved changes.
                Assert.Equal("Harbor Starter", ((UnityEngine.UIElements.Label)Driver.Find("dks-pick-t")).text);
            }
            finally { BackHome(); }
        }

        [Fact]
        public void ANewDeckBecomesTheServersCurrentDeckAtItsFirstSave()
        {
            // Eight cards, the number saving needs.
            var lines = new[] { "click @Group-View-Collection Load", "wait 1s", "click @SiteModal CREATE A DECK", "wait 1s" }
                .Concat(AddCards(8)).Append("click @Group-View-Collection Save").ToArray();
            var log = Play(true, "collections.setCurrentDeckID", lines);
            try { Assert.Contains("[server] collections.setCurrentDeckID {\"id\":503}", log); }
            finally { BackHome(); }
        }

        [Fact]
        public void ACopiedPresetIsListedInMyDecks()
        {
            var log = Play(true, "collections.decks", "click Presets", "waitfor @SiteModal Dockside Rush 10", "wait 0.5s",
                "click @SiteModal prm-copy", "wait 1s", "click Ok");
            try
            {
                // The copy sends the preset's ID and its name as the deck name.
                Assert.Contains("[server] presets.copy {\"id\":701,\"name\":\"Dockside Rush\"}", log);
                Driver.Run("click @SiteModal sh-close");
                Driver.Run("click @Group-View-Collection Load");
                Driver.Run("wait 1s");
                Assert.NotNull(Driver.Find("@SiteModal Dockside Rush"));
            }
            finally { BackHome(); }
        }

        // ---- Formats ----

        sealed class FormatsHost : IFormatsHost
        {
            public List<DeckFormat> Server = new List<DeckFormat>();
            public readonly List<string> Calls = new List<string>();
            public bool Editing; public Deck Edited;
            /// <summary>
            /// Answers with a copy of the server list, so removing from Server later does not
            /// change the lists already handed out.
            /// </summary>
            public void LoadFormats(Action<List<DeckFormat>> done) => done(new List<DeckFormat>(Server));
            public DeckFormat NoRestrictions() => new DeckFormat("None", true);
            public bool HasFilterButton => true;
            /// <summary>
            /// Records the prefix key, or "-" when there is none, and the name.
            /// </summary>
            public void SetFilterButton(string prefixKey, string name, bool showValidity, bool valid) => Calls.Add("button:" + (prefixKey ?? "-") + ":" + name);
            public void ResetFilterButton() { }
            public bool HasPinnedGroup => true;
            public void SetPinnedVisible(bool visible) { }
            public void SetPinnedName(string name) { }
            public void SetPinnedError(bool error) => Calls.Add("error:" + error);
            public bool EditingDeck => Editing;
            public bool UnsavedChanges => false;
            public Deck EditedDeck => Edited;
            public bool DecksLoaded => true;
            /// <summary>
            /// Records how many criteria are checked.
            /// </summary>
            public void CheckDeckLines(List<Criteria> criterias) => Calls.Add("lines" + criterias.Count);
            public void HideDeckCheckers() => Calls.Add("hideLines");
            public void ApplyFilters() { }
        }

        [Fact]
        public void FormatsStartWithNoRestrictionsWrapAndCheckThePinnedFormatAgainstTheDeck()
        {
            var host = new FormatsHost { Server = { Format(1, "Std", "min_characters=8"), Format(2, "Mini", "max_characters=4") } };
            var formats = new FormatsPresenter(host);
            formats.Reload();
            formats.SetIndex(2);
            host.Server.RemoveAt(1);
            formats.Reload();
            // The None entry comes first. With Mini gone, index 2 no longer exists, so the index
            // falls back to 0.
            Assert.Equal("formats=2;index=0;pin=False", formats.Snapshot());
            Assert.Equal("button:-:None", host.Calls.Last());
            formats.Previous();
            // Previous from index 0 wraps round to the last format, Std, shown with the allowed
            // prefix.
            Assert.Equal("button:Allowed in {0}:Std", host.Calls.Last());

            host.Calls.Clear();
            formats.TogglePin();                             // not editing: the deck lines are checked
            host.Editing = true;
            host.Edited = new Deck { TemporaryCharacters = new List<CardInDeck> { Slot(1, 1) } };
            formats.RefreshPinned();
            formats.Next();
            formats.TogglePin();
            // The exact sequence of pinned-error flags, deck-line checks and button updates made
            // by the pin toggles, the refresh and the step forward.
            Assert.Equal("error:False,lines1,error:False,error:True,button:-:None,error:False,error:False,hideLines", string.Join(",", host.Calls));
            // The one-card deck being edited falls short of Std's eight characters.
            Assert.False(formats.CriterionMet(host.Server[0].Criterias[0]));
        }

        [Fact]
        public void FormatInfoMarksTheCriteriaTheFormatReportsAsBroken()
        {
            var info = new FormatInfosPresenter();
            var f = new DeckFormat(new Data(O(("name", "Std"), ("errors", new List<object> { "max_stars" }),
                ("criterias", new List<object> { O(("name", "min_characters")), O(("name", "max_stars")) }))));
            // Nothing is shown for a null format.
            Assert.False(info.Show(null));
            info.Show(f);
            info.Show(f);
            // The name is quoted, min_characters is marked met and max_stars broken; showing the
            // format twice adds no rows.
            Assert.Equal("'Std' v x", info.Snapshot());
        }
    }
}
