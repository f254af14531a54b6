/*
 * Unit tests of the collection presenters, plus two tests that drive the running program. Each
 * presenter is built over small sealed fakes of its data, host or navigation interface; the fakes
 * record the calls they receive and hold completion callbacks, so a test decides when a load
 * "finishes" and in what order. MakeCard and O build cards and dictionaries from tuples. One test
 * reaches private fields and a private method of CollectionView by reflection. The second class
 * sends text commands through the Player stub's driver, starting from a signed-in Home screen, and
 * returns to Home in finally.
 */
extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.CollectionCardFilters;
using UR.Game.Screens.CollectionFilters;
using UR.Game.Screens.CollectionScreen;
using UR.Game.Screens.IleCertificate;
using UR.Game.Screens.InfoCardScreen;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 4, the collection: tabs and view modes, card rows, the filter sheet and filters, card details, certificates.</summary>
    public class CollectionTests
    {
        /// <summary>
        /// ToDictionary throws on a repeated key, so each key may appear only once per call.
        /// </summary>
        static Dictionary<string, object> O(params (string k, object v)[] kv) => kv.ToDictionary(p => p.k, p => p.v);

        /// <summary>A card of levels 1..levels whose evolution at level L has power and damages powers[L-1].</summary>
        static Card MakeCard(int id, string name, int levels, int[] powers = null, string owned = null, params (string k, object v)[] extra)
        {
            // With no powers array, every level gets power 5; a powers array shorter than levels
            // throws IndexOutOfRangeException.
            var evos = new List<object>();
            for (int l = 1; l <= levels; l++)
                evos.Add(O(("level", l), ("power", powers != null ? powers[l - 1] : 5), ("damages", 5)));
            var d = O(("id", id), ("name", name), ("rarity", 0), ("evos", evos));
            // Extra pairs are written after the base keys, so they can add a key such as
            // "isMeteora" or replace a base one.
            foreach (var e in extra) d[e.k] = e.v;
            var card = new Card(new Data(d));
            // Every card starts from empty collection data, so only the owned string below decides
            // what is held.
            card.CollectionData = new CollectionData(new Data());
            // owned: "state:level:count,..."
            foreach (var part in (owned ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // "i:2:1" splits into state "i", level 2 and count 1; ":1:1" gives an empty state.
                // A part with fewer than three fields throws.
                var f = part.Split(':');
                card.CollectionData.AddOwned(int.Parse(f[1]), f[0], int.Parse(f[2]));
            }
            return card;
        }

        // ---- Collection screen ----

        sealed class ColData : ICollectionData
        {
            /// <summary>
            /// Defaults give a screen outside the deck step, with no unsaved changes, the first
            /// deck prefilled and a limit of five decks.
            /// </summary>
            public bool Pending, Unsaved, Prefilled = true;
            public int Max = 5;
            public long Clock;
            public readonly List<string> Saved = new List<string>();
            /// <summary>
            /// Serials by card id; a card missing from the map gets null, as it does from
            /// RampageSerials.
            /// </summary>
            public Dictionary<int, List<int>> Immortal = new Dictionary<int, List<int>>();
            public bool DeckStepPending() => Pending;
            public bool HasUnsavedDeckChanges() => Unsaved;
            public void SaveViewPref(string value) => Saved.Add(value);
            public bool FirstDeckPrefilled => Prefilled;
            public int MaxDecks => Max;
            public long Now => Clock;
            public bool SkinUnlocked(string skin) => false;
            public List<int> ImmortalSerials(int cardId) => Immortal.TryGetValue(cardId, out var s) ? s : null;
            public List<int> RampageSerials(int cardId) => null;
        }

        /// <summary>
        /// Each navigation call adds its name, so a test can compare the whole sequence of calls as
        /// one joined string.
        /// </summary>
        sealed class ColNav : ICollectionNavigation
        {
            public readonly List<string> Calls = new List<string>();
            public void ShowPresetsModal() => Calls.Add("presets");
            public void ReleaseInfoCardHook() => Calls.Add("release");
            public void AskLeave(string titleKey, string textKey) => Calls.Add("ask");
            public void GoHome() => Calls.Add("home");
        }

        [Fact]
        public void TheViewCyclesGridThreeGridFourListAndEachStepIsSaved()
        {
            var data = new ColData();
            var col = new CollectionPresenter(data, new ColNav(), null);
            // The saved values show the cycle starts from grid3: grid3 to grid4, then list, then
            // back to grid3, with one save per step.
            col.CycleView(); col.CycleView(); col.CycleView();
            Assert.Equal(new[] { "grid4", "list", "grid3" }, data.Saved);
            col.ApplyViewPref("list");
            Assert.False(col.SetProView(true));
            // An unknown value ends on grid3, not on the list view applied just before it.
            col.ApplyViewPref("nonsense");
            Assert.Equal("grid3", col.ViewPrefValue);
        }

        [Fact]
        public void DeckIsAnAlbumInDeckModeAndLeavingWithUnsavedDecksAsksFirst()
        {
            var data = new ColData { Unsaved = true };
            var nav = new ColNav();
            var col = new CollectionPresenter(data, nav, new CollectionCapabilities { PresetsInModal = true });
            // PresetsInModal makes the presets tab open the modal (the "presets" call) instead of
            // switching tabs, so SelectTab returns false and the tab stays "stickerz".
            Assert.True(col.RequestTab("deck", false));
            Assert.True(col.DeckMode);
            col.RequestTab("stickerz", true);
            Assert.True(col.DeckMode);                       // left to the caller while the screen is up
            Assert.False(col.SelectTab(CollectionPresenter.Presets));
            Assert.Equal("stickerz", col.Tab);
            // With unsaved changes Back releases the info-card hook and asks before leaving; once
            // the changes are gone, the second Back releases and goes home.
            col.Back();
            data.Unsaved = false;
            col.Back();
            Assert.Equal("presets,release,ask,release,home", string.Join(",", nav.Calls));
        }

        [Theory]
        [InlineData(true, true, 2, false, true)]
        [InlineData(false, true, 2, false, false)]
        [InlineData(true, true, 5, false, false)]
        [InlineData(true, true, 2, true, false)]
        [InlineData(true, false, 0, false, false)]
        public void TheFirstDeckIsPrefilledOnlyDuringTheDeckStepBelowTheLimitWithoutAnUnsavedDeck(bool pending, bool prefilled, int decks, bool unsavedDeck, bool expected)
        {
            var data = new ColData { Pending = pending, Prefilled = prefilled };
            // Saved decks get ids 1..decks as longs; a Deck made without data stands for the
            // unsaved deck.
            var list = Enumerable.Range(1, decks).Select(i => new Deck(new Data(O(("id", (long)i))))).ToList();
            if (unsavedDeck) list.Add(new Deck());
            // True only in the first row: deck step pending, first deck prefilled, two decks below
            // the limit of five, and no unsaved deck. Reaching five decks or adding an unsaved
            // deck makes it false.
            Assert.Equal(expected, new CollectionPresenter(data, new ColNav(), null).ShouldPrefillFirstDeck(list));
        }

        [Fact]
        public void CardRowsRunOverEveryLevelAndShownStateAndImmortalRowsTakeTheirSerials()
        {
            var data = new ColData { Clock = 100 };
            data.Immortal[1] = new List<int> { 7, 3 };
            // Two levels, one immortal copy at each, and a next evolution due at time 200.
            var card = MakeCard(1, "A", 2, owned: "i:1:1,i:2:1", extra: new[] { ("isMeteora", (object)true), ("nextEvoReleaseTime", (object)200L) });
            var rows = new CollectionPresenter(data, new ColNav(), null).GenerateEvos(new[] { card });
            // At clock 100 the next evolution (due at 200) is still waiting, so a third level is
            // added: 3 levels times 4 shown states gives 12 rows.
            Assert.Equal(3 * 4, rows.Count);                // four shown states (no rampage skin), one level past LevelMax while the next evolution waits
            // The immortal rows take the card's serials in list order, 7 then 3; the third level
            // has no serial left and gets 0.
            Assert.Equal(new[] { 7, 3, 0 }, rows.Where(r => r.State == "i").Select(r => r.Serial));
            data.Clock = 300;
            // At clock 300 the release time is past, so only the two real levels remain: 2 times 4
            // gives 8 rows.
            Assert.Equal(2 * 4, new CollectionPresenter(data, new ColNav(), null).GenerateEvos(new[] { card }).Count);
        }

        // The pro table's NAME header (column 4) sorts the rows by name, not by the owned total.
        [Fact]
        public void TheProTableSortsByTheClickedHeadersOwnColumn()
        {
            var go = new UnityEngine.GameObject("Collection");
            // The object is made inactive before AddComponent, so Unity does not run the view's
            // Awake or OnEnable, and the test sets its private fields itself.
            go.SetActive(false);
            try
            {
                var view = go.AddComponent<CollectionView>();
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                // Owned counts 1, 2 and 3 would order the rows Cy, Ada, Bo; only a sort by name
                // gives Ada, Bo, Cy.
                var cards = new[] { MakeCard(1, "Cy", 1, owned: ":1:1"), MakeCard(2, "Ada", 1, owned: ":1:2"), MakeCard(3, "Bo", 1, owned: ":1:3") };
                typeof(CollectionView).GetField("uitkCards", flags).SetValue(view, cards.Select(c => new CardInCollection(c, 1, "")).ToList());
                typeof(CollectionView).GetField("proSortCol", flags).SetValue(view, 4);
                // ProGroups is private and returns groups whose public Card field is read by
                // reflection.
                var groups = (System.Collections.IEnumerable)typeof(CollectionView).GetMethod("ProGroups", flags).Invoke(view, null);
                Assert.Equal("Ada,Bo,Cy", string.Join(",", groups.Cast<object>().Select(g => ((Card)g.GetType().GetField("Card").GetValue(g)).Name)));
            }
            finally { UnityEngine.Object.DestroyImmediate(go); }
        }

        // ---- Filter sheet ----

        sealed class SheetSource : ICollectionFiltersSource
        {
            /// <summary>
            /// The fake's Loaded keeps the format-list callback so the test can fire it late;
            /// Ensured counts the load requests; Throws makes ApplyFromSheet fail.
            /// </summary>
            public bool Available { get; set; } = true;
            public CollectionFiltersStage Stage = new CollectionFiltersStage();
            public CollectionFiltersStage Applied;
            public List<string> Formats;
            public Action Loaded;
            public int Ensured;
            public bool Throws;
            public CollectionFiltersStage Read() => Stage;
            public void ApplyFromSheet(CollectionFiltersStage s) { if (Throws) throw new InvalidOperationException("boom"); Applied = s; }
            public void ResetForSheet() => Stage = new CollectionFiltersStage();
            /// <summary>
            /// The available editions are 0, 3 and 8, and their option labels sit at positions 0, 1
            /// and 2.
            /// </summary>
            public List<int> AvailableEditionIndexes() => new List<int> { 0, 3, 8 };
            public List<string> EditionOptions() => new List<string> { "All", "Gold", "Meteora" };
            public List<string> FormatNames() => Formats;
            public void EnsureFormatsLoaded(Action onLoaded) { Ensured++; Loaded = onLoaded; }
        }

        sealed class SheetHost : ICollectionFiltersHost
        {
            public int Current = -1; public Exception Logged;
            public void Choose(CollectionFilterSel sel, string titleKey, List<string> options, bool optionsAreKeys, int current) => Current = current;
            public void LogException(Exception e) => Logged = e;
        }

        [Fact]
        public void TheSheetNormalizesOutOfRangePicksAndWaitsForTheFormatsWithAPlaceholder()
        {
            var source = new SheetSource { Formats = new List<string>() };
            // With an empty format list, format 4, edition 5 (not among 0, 3, 8) and owned 9 are
            // all out of range.
            source.Stage = new CollectionFiltersStage { Format = 4, Edition = 5, Owned = 9 };
            var host = new SheetHost();
            var sheet = new CollectionFiltersPresenter(source, host);
            int body = 0;
            sheet.Changed += _ => body++;
            sheet.Open();
            sheet.Normalize();
            // While the format list is empty, the sheet shows the single loading placeholder
            // instead of names.
            Assert.Equal(new[] { CollectionFiltersPresenter.LoadingKey }, sheet.FormatNames);
            // Normalize resets the out-of-range picks: format and edition to 0, owned to 1.
            Assert.Equal("open=True;stars=0-0;power=0-0;dam=0-0;rar=-----;format=0;edition=0;sort=0a;owned=1;evo=0;boost=0", sheet.Snapshot());
            sheet.Closed();
            source.Loaded();
            // Only the Changed from before closing was counted; the format callback fired after
            // Closed raised none.
            Assert.Equal(1, body);                           // a late format list does not redraw a closed sheet

            source.Formats = null;
            sheet.Normalize();
            // The count stays at the single request made by the first Normalize.
            Assert.Equal(1, source.Ensured);                 // no refresh for a source without a list
        }

        [Fact]
        public void SheetStepsWrapAndEditionsMoveThroughTheAvailableOnes()
        {
            var source = new SheetSource { Formats = new List<string> { "All", "Std" } };
            var host = new SheetHost();
            var sheet = new CollectionFiltersPresenter(source, host);
            sheet.Open();
            sheet.Normalize();
            // One step back from sort 0 lands on 6, the value checked at the end.
            sheet.Step(CollectionFilterSel.Sort, -1);
            sheet.Step(CollectionFilterSel.Format, 3);
            // Edition steps move through the available list: back from 0 wraps to 8, and back
            // again gives 3.
            sheet.Step(CollectionFilterSel.Edition, -1);
            sheet.Normalize();
            sheet.Step(CollectionFilterSel.Edition, -1);
            sheet.Normalize();
            Assert.Equal(3, sheet.Stage.Edition);
            sheet.Choose(CollectionFilterSel.Edition);
            // Choose passes the host the position of edition 3 in the list 0, 3, 8, which is 1.
            Assert.Equal(1, host.Current);                   // the position in the options, not the edition
            sheet.Picked(CollectionFilterSel.Edition, 2);
            // Picking position 2 selects edition 8; format stepped 3 from 0 over two formats ends
            // at 1, and sort stays at 6.
            Assert.Equal((1, 8, 6), (sheet.Stage.Format, sheet.Stage.Edition, sheet.Stage.Sort));

            source.Throws = true;
            // The exception thrown by the source is handed to the host's LogException, not
            // rethrown to the caller.
            sheet.Apply();
            Assert.Equal("boom", host.Logged.Message);
        }

        // ---- Card filters ----

        sealed class CardFilterData : ICollectionCardFiltersData
        {
            /// <summary>
            /// SessionFilters holds the saved filter string; the presenter writes it and reads it
            /// back in LoadPrefs.
            /// </summary>
            public string SessionFilters { get; set; }
            public List<string> UnlockedSkins { get; set; } = new List<string>();
            public string SearchText { get; set; } = "";
            public bool HasFormats { get; set; }
            public int FormatIndex { get; set; }
            public void SetFormatIndex(int index) => FormatIndex = index;
            public void ResetFormat() => FormatIndex = 0;
            public HashSet<int> Boosted = new HashSet<int>();
            public bool HasActiveBoost(int cardId) => Boosted.Contains(cardId);
        }

        sealed class CardFilterHost : ICollectionCardFiltersHost
        {
            /// <summary>
            /// Counts the refreshes the presenter asks for.
            /// </summary>
            public int Applied;
            public void ApplyFiltersAndShowCards() => Applied++;
        }

        [Fact]
        public void CardFiltersAreSavedAndReadBackAndABadSavedStringIsCleared()
        {
            var data = new CardFilterData { HasFormats = true };
            var filters = new CollectionCardFiltersPresenter(data, new CardFilterHost());
            Assert.False(filters.HasAppliedFilters());
            // Applying from the sheet also pushes the format, 2, to the data because HasFormats is
            // true.
            filters.ApplyFromSheet(2, 4, 1, 9, 3, 7, true, false, true, true, false, 8, 5, true, 3, 2, 1, 2);
            Assert.Equal(2, data.FormatIndex);
            Assert.Equal(9, filters.AppliedFiltersCount());

            // A second presenter over the same data reads the saved string back and reaches the
            // same snapshot.
            var again = new CollectionCardFiltersPresenter(data, new CardFilterHost());
            again.LoadPrefs();
            Assert.Equal(filters.Snapshot(), again.Snapshot());

            again.ResetFiltersForSheet();
            Assert.False(again.HasAppliedFilters());
            // Search text counts as an applied filter for HasAppliedFilters but not in
            // AppliedFiltersCount.
            data.SearchText = "x";
            Assert.True(again.HasAppliedFilters());
            Assert.Equal(0, again.AppliedFiltersCount());

            // A string with too few fields is left as it is and read as nothing.
            data.SessionFilters = "1|1|2";
            again.LoadPrefs();
            Assert.Equal("1|1|2", data.SessionFilters);      // too short: ignored, kept
            // The fifth field, "x", is not a number: the saved string is cleared, while the 2 read
            // before it remains the sort index.
            data.SessionFilters = "1|1|2|0|x|0|1|9|1|9|1|5|1|1|1|1";
            again.LoadPrefs();
            Assert.Null(data.SessionFilters);
            Assert.Equal(2, again.SortByIndex);              // fields before the bad one stay read
        }

        [Fact]
        public void StepsWrapOneStepPastEitherEnd()
        {
            var filters = new CollectionCardFiltersPresenter(new CardFilterData(), new CardFilterHost());
            filters.SelectSort(0);
            // From sort 0, one step back wraps to 6 and one step forward wraps back to 0.
            filters.StepSort(-1);
            Assert.Equal(6, filters.SortByIndex);
            filters.StepSort(1);
            Assert.Equal(0, filters.SortByIndex);
            filters.StepOwned(5);
            Assert.Equal(0, filters.OwnedIndex);
            filters.StepEvolution(-1);
            Assert.Equal(2, filters.DisplayedEvolutionsIndex);
        }

        [Fact]
        public void TheEditionsOfferedFollowTheUnlockedSkinsWithTheImmortalEditionLast()
        {
            var data = new CardFilterData();
            var filters = new CollectionCardFiltersPresenter(data, new CardFilterHost());
            // With no skins unlocked, the editions are 0 to 6, then 14 and 15, with 7 always last.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 14, 15, 7 }, filters.AvailableEditionIndexes());
            data.UnlockedSkins = new List<string> { "meteora", "legendary", "rampage" };
            // The three unlocked skins add 8, 13 and 16, and 7 stays last.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 8, 13, 14, 15, 16, 7 }, filters.AvailableEditionIndexes());
            // The selector list leaves out 0, 1 and 2 and puts 7 in numeric order.
            Assert.Equal(new[] { 3, 4, 5, 6, 7, 8, 13, 14, 15, 16 }, filters.SelectorEditionIndexes());
        }

        [Theory]
        [InlineData(0, 2, false)]
        [InlineData(1, 1, false)]
        [InlineData(1, 2, true)]
        [InlineData(2, 2, true)]
        [InlineData(3, 1, true)]
        [InlineData(3, 3, false)]
        [InlineData(4, 1, true)]
        [InlineData(5, 2, false)]
        [InlineData(5, 1, true)]
        public void TheOwnedFilterJudgesTheRowAtItsLevel(int owned, int level, bool hidden)
        {
            // levels 1..3, one copy at level 1 and two at level 3
            var card = MakeCard(1, "A", 3, owned: ":1:1,:3:2");
            var filters = new CollectionCardFiltersPresenter(new CardFilterData(), new CardFilterHost());
            filters.SelectOwned(owned);
            // Each row is judged by the copies at its own level: level 1 has one copy, level 2
            // none and level 3 two. Owned 0 hides nothing, and the same level can be hidden or
            // shown depending on the owned pick.
            Assert.Equal(hidden, filters.ShouldDisable(new CardInCollection(card, level, "")));
        }

        [Fact]
        public void BestEvolutionKeepsTheHighestOwnedLevelAndThePowerSortFollowsTheDirection()
        {
            // A owns levels 1 and 2 with powers 2, 4, 6; B owns all three levels with powers 3, 5,
            // 8.
            var a = MakeCard(1, "A", 3, new[] { 2, 4, 6 }, ":1:1,:2:1");
            var b = MakeCard(2, "B", 3, new[] { 3, 5, 8 }, ":1:1,:2:1,:3:1");
            var rows = new[] { a, b }.SelectMany(c => Enumerable.Range(1, 3).Select(l => new CardInCollection(c, l, ""))).ToList();
            var host = new CardFilterHost();
            var filters = new CollectionCardFiltersPresenter(new CardFilterData(), host);
            filters.SelectEvolution(1);
            filters.SelectSort(3);
            filters.FlipSortOrder();
            // Best evolution keeps one row per card at its highest owned level, A2 and B3, and the
            // flipped power sort puts B3 (power 8) before A2 (power 4).
            Assert.Equal(new[] { "B3", "A2" }, filters.Filter(null, rows).Select(r => r.Card.Name + r.Level));
            filters.SelectEvolution(0);
            filters.SetPower(4.9f, 5.9f);
            // With all evolutions shown and the power range 4.9 to 5.9 set, the expected rows are
            // B2 then A2.
            Assert.Equal(new[] { "B2", "A2" }, filters.Filter(null, rows).Select(r => r.Card.Name + r.Level));
            // Five refreshes, matching the five setting calls above; the two Filter calls are not
            // setting calls.
            Assert.Equal(5, host.Applied);
        }

        // ---- Card details ----

        sealed class InfoData : IInfoCardData
        {
            /// <summary>
            /// Loaded keeps the card-load callback so the test decides when and in what order loads
            /// finish; the showcase answers null at once.
            /// </summary>
            public Action Loaded; public string Sfx;
            public void LoadCardData(Card c, Action done) => Loaded = done;
            public void GetShowcase(Action<List<ShowcaseItem>> done) => done(null);
            public void PlaySfx(string name) => Sfx = name;
        }

        sealed class InfoHost : IInfoCardHost { public bool Showing { get; set; } = true; }

        [Fact]
        public void TheCardSheetOpensOnTheHighestOwnedCopyAndDropsALoadAfterClosing()
        {
            var card = MakeCard(9, "A", 3, owned: ":1:1,p:2:1");
            var data = new InfoData();
            var host = new InfoHost();
            var info = new InfoCardPresenter(data, host);
            // The card owns one copy at level 1 and a "p" copy at level 2, so the owned tab opens
            // on level 2 in state p.
            info.Show(card, "#owned", 0, null, false);
            data.Loaded();
            Assert.Equal("card=9 level=2 state=p tab=owned section= rift=False serial=0", info.Snapshot());
            // With three levels, NextLevel goes 2, 3, then wraps to 1, and PrevLevel from 1 wraps
            // to 3.
            info.NextLevel(); info.NextLevel();
            Assert.Equal(1, info.Level);
            info.PrevLevel();
            Assert.Equal(3, info.Level);

            host.Showing = false;
            var other = MakeCard(10, "B", 2);
            // Shown while the host is hidden: the reveal sound still plays, but the load that
            // finishes next is dropped, so the earlier card stays.
            info.Show(other, "#market", 0, "rp", false);
            Assert.Equal("reveal_mt", data.Sfx);
            data.Loaded();
            Assert.Same(card, info.Card);

            // B owns nothing, so a request for its owned tab is sent to the infos tab.
            Assert.Equal(InfoCardPresenter.TabInfos, InfoCardPresenter.RedirectTab("#owned", other));
            info.Tab = InfoCardPresenter.TabStory;
            info.NormalizeTab();
            Assert.Equal(InfoCardPresenter.TabInfos, info.Tab);
        }

        [Fact]
        public void TheCardSheetDropsTheLoadOfACardShownBefore()
        {
            var data = new InfoData();
            var info = new InfoCardPresenter(data, new InfoHost());
            var first = MakeCard(9, "A", 3);
            info.Show(first, "", 0, null, false);
            var firstLoaded = data.Loaded;
            var second = MakeCard(10, "B", 2);
            info.Show(second, "", 0, null, false);
            // The load of the first card ends after the second was shown, so it is dropped and no
            // card is set.
            firstLoaded();
            Assert.Null(info.Card);
            data.Loaded();
            Assert.Same(second, info.Card);
        }

        [Theory]
        [InlineData(250, 100, 40, 100, 60)]
        [InlineData(250, 400, 40, 250, 0)]
        [InlineData(250, 0, 30, 0, 75)]
        public void AnEvolutionIsPaidFromReserveXpFirstThenClintz(int cost, int reserve, int per100, int xp, int clintz)
        {
            // Reserve XP pays first and Clintz pay the rest at per100 per 100 XP: cost 250 with
            // reserve 100 uses 100 XP, and the remaining 150 at 40 per 100 costs 60 Clintz. A
            // reserve of 400 covers all 250, and an empty reserve at 30 per 100 costs 75.
            Assert.Equal(clintz, InfoCardPresenter.EvoClintzCost(cost, reserve, per100, out int xpCost));
            Assert.Equal(xp, xpCost);
        }

        // ---- Certificates ----

        sealed class CertHost : IIleCertificateHost
        {
            /// <summary>
            /// Card-load callbacks in the order they were asked for; the test calls them by index.
            /// </summary>
            public readonly List<Action> Loads = new List<Action>();
            public void PlaySfx(string name) { }
            public void LoadCard(Card card, Action done) => Loads.Add(done);
        }

        /// <summary>
        /// Each won card is level 2 in state "i", with the given serial.
        /// </summary>
        static CardInReward Won(int id, int serial) => new CardInReward(new Data(O(("id", id), ("level", 2), ("state", "i"), ("serial", serial))));

        [Fact]
        public void AServedSerialIsKeptAndAMissingOneTakesTheHighestNewHeldSerial()
        {
            // Serial 0 means not served, so the won list is not counted as served.
            var won = IleCertificatePresenter.Won(new[] { Won(1, 0), Won(1, 0), Won(2, 5), Won(3, 0), null });
            Assert.False(IleCertificatePresenter.Served(won));
            var held = new[] { (1, 4), (1, 9), (1, 12), (2, 5), };
            var before = new HashSet<long> { IleCertificatePresenter.Key(1, 12) };
            // Card 1 held 4, 9 and 12 with 12 already held before, so its two copies get the new
            // serials highest first, 9 then 4. Card 2 keeps its served 5, and card 3 has no held
            // serial and drops out.
            var resolved = IleCertificatePresenter.Resolve(won, held, before);
            Assert.Equal(new[] { 9, 4, 5 }, resolved.Select(r => r.Serial));   // card 3 has no candidate
        }

        [Fact]
        public void CertificatesShowOneAtATimeAndALoadAfterHidingIsDropped()
        {
            var host = new CertHost();
            var cert = new IleCertificatePresenter(host);
            var c1 = MakeCard(1, "A", 3);
            cert.Enqueue(new[] { new IleCertificateEntry(c1, 0, 11), new IleCertificateEntry(MakeCard(2, "B", 2), 2, 22) });
            host.Loads[0]();
            // Entry level 0 shows as 3, the card's top level, and one entry is still queued.
            Assert.Equal("showing=True;card=1;level=3;serial=11;queued=1", cert.Snapshot());
            cert.Hide();
            // Closing the first certificate moves on to the second entry; the second Hide hides it
            // before its card has loaded.
            cert.Closed();
            cert.Hide();
            // This load finishes after hiding, so no card is set.
            host.Loads[1]();
            Assert.Equal("showing=False;card=-;level=2;serial=22;queued=0", cert.Snapshot());
        }

        [Fact]
        public void ALoadForACertificateClosedBeforeTheNextOneShowsIsDropped()
        {
            var host = new CertHost();
            var cert = new IleCertificatePresenter(host);
            cert.Enqueue(new[] { new IleCertificateEntry(MakeCard(1, "A", 3), 0, 11), new IleCertificateEntry(MakeCard(2, "B", 2), 2, 22) });
            // Hiding and closing before the first load moves straight to the second entry.
            cert.Hide();
            cert.Closed();
            // The first certificate's load finishes late and sets no card.
            host.Loads[0]();
            Assert.Equal("showing=True;card=-;level=2;serial=22;queued=0", cert.Snapshot());
            host.Loads[1]();
            Assert.Equal("showing=True;card=2;level=2;serial=22;queued=0", cert.Snapshot());
        }
    }

    /// <summary>Job 4 from the program's start (signed in as the start tests are, from Home and back).</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class CollectionProgramTests
    {
        // The sticker popup of an unlocked sticker: a press on its sheet (the description) leaves it open; only the
        // scrim around closes it.
        [Fact]
        public void APressOnTheStickerSheetKeepsThePopupOpen()
        {
            // Signs in as the start tests do and begins from Home.
            StartTests.SignIn();
            var limit = DateTime.UtcNow.AddSeconds(30);
            try
            {
                Driver.Run("click Collection");
                Driver.Run("waitfor @Group-View-Collection Stickerz 20");
                Driver.Run("click @Group-View-Collection Stickerz");
                Driver.Run("waitfor @Group-View-Collection Anchor 20");
                Driver.Run("click @Group-View-Collection Anchor");
                // Waits until the popup's button text appears, failing once the 30-second limit
                // passes.
                StartTests.Await(() => Driver.Find("@Group-View-Collection Stick it!"), limit, "the sticker popup");
                Driver.Run("click @Group-View-Collection A steady hand.");
                Driver.Run("wait 10");
                Assert.NotNull(Driver.Find("@Group-View-Collection Stick it!"));
            }
            finally
            {
                // Closes whatever is still open and goes back to Home, so the next program test
                // starts from the same screen.
                if (Driver.Find("stk-pop-scrim") != null) Driver.Run("click stk-pop-scrim");
                if (Driver.Find("@SiteModal sh-close") != null) Driver.Run("click @SiteModal sh-close");
                Driver.Run("click @Group-View-Collection Album");
                Driver.Run("click Home");
                Driver.Run("wait 2s");
            }
        }

        // A clan picked in the site toolbar's More filters: the toolbar's clan select (the one holding the clan's icon,
        // handed to the composition) shows that clan's name.
        [Fact]
        public void AClanPickedInTheSiteToolbarShowsInItsClanSelect()
        {
            StartTests.SignIn();
            try
            {
                Driver.Run("click Collection");
                // The cards must be in before More filters is opened.
                Driver.Run("waitfor @Group-View-Collection cc-3d 20");   // the cards are in
                Driver.Run("click @Group-View-Collection More filters");
                Driver.Run("click @Group-View-Collection #4 mks-sel");   // More filters' clan
                Driver.Run("waitfor Harbor Crew 20");
                Driver.Run("click Harbor Crew");
                Driver.Run("wait 10");
                var view = UnityEngine.Object.FindObjectOfType<CollectionView>();
                var icon = (UnityEngine.UIElements.VisualElement)typeof(CollectionView)
                    .GetField("siteClanIcon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(view);
                // The label next to the private clan icon, in the same parent, must show the
                // picked clan's name.
                Assert.Contains("Harbor Crew", icon.parent.Children().OfType<UnityEngine.UIElements.Label>().Select(l => l.text));
                // The same pick before the cards are in (no card list yet) filters nothing and throws nothing.
                var cards = typeof(CollectionView).GetField("collectionCards", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var held = cards.GetValue(view);
                // With the card list set to null, SetCurrentClan must not throw; the list is put
                // back in finally for the rest of the program tests.
                cards.SetValue(view, null);
                try { view.SetCurrentClan(ClansMng.Instance.Clans.First(c => c.Name == "Harbor Crew")); }
                finally { cards.SetValue(view, held); }
            }
            finally
            {
                // Puts the clan filter back to all clans, closes More filters and returns Home.
                Driver.Run("click @Group-View-Collection #4 mks-sel");
                Driver.Run("waitfor All clans 20");
                Driver.Run("click All clans");
                Driver.Run("click @Group-View-Collection More filters");
                Driver.Run("click Home");
                Driver.Run("wait 2s");
            }
        }
    }
}
