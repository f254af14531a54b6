/*
 * Holds every market filter setting, persists most of them as one pipe-separated preferences
 * string, and decides which market cards are shown and in what order. The sheet and browser
 * controls call the setters. Each setter updates the state and then asks the host either to
 * re-filter the current list or, for edition changes, to reload it, and usually raises Changed so
 * the view repaints. On reload or re-filter, the host is expected to pass its cards through
 * Filter, which drops cards for which ShouldDisable is true and then sorts the rest. Start must
 * run before the saved state is in effect, and the format list only exists once
 * EnsureFormatsLoaded's callback has fired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.MarketOfferFilters
{
    /// <summary>
    /// The filter sheet's logic with the view interface-only. Owns all filter state
    /// (ranges, edition and sale rules, format, sort, persistence) and, given a host,
    /// drives the market browser.
    /// </summary>
    public sealed class MarketOfferFiltersPresenter : System.IDisposable
    {
        /// <summary>
        /// Serves two roles: it is the highest edition index that AvailableEditionIndexes scans,
        /// and it is the minimum number of fields a saved preferences string must have before
        /// LoadPrefs reads it.
        /// </summary>
        public const int LastEdition = 17;

        /// <summary>Settings strings: "all", "unit", "lot".</summary>
        public static readonly string[] SaleKinds = { "all", "unit", "lot" };

        /// <summary>
        /// Source of saved preferences, formats, unlocked skins, search text, player balance and
        /// boost state; required, so a null argument throws in the constructor.
        /// </summary>
        private readonly IMarketOfferFiltersData data;
        /// <summary>
        /// Receives the Reload and ApplyFilters requests that every setter issues; also required.
        /// </summary>
        private readonly IMarketOfferFiltersHost host;

        /// <summary>
        /// Position in SortKeys; Filter switches on it, and any value outside 0–6 leaves the
        /// filtered list in its input order.
        /// </summary>
        public int SortByIndex { get; private set; }
        public bool SortByDesc { get; private set; }
        /// <summary>
        /// Position in OwnedKeys: 1 owned, 2 missing, 3 duplicates, 4 full set, 5 missing
        /// evolutions; 0 applies no ownership test.
        /// </summary>
        public int OwnedIndex { get; private set; }
        /// <summary>
        /// Edition selector index, 0 to LastEdition; values above 2 select an edition with its own
        /// skin state, while 1 and 2 are the two broad selections.
        /// </summary>
        public int EditionIndex { get; private set; }
        public int PowerMin { get; private set; } = 1;
        public int PowerMax { get; private set; } = 9;
        public int DamagesMin { get; private set; } = 1;
        public int DamagesMax { get; private set; } = 9;
        public int StarsMin { get; private set; } = 1;
        public int StarsMax { get; private set; } = 5;
        /// <summary>
        /// Price bounds in the game's currency, where 0 means that bound is off rather than a price
        /// of zero.
        /// </summary>
        public long MinClintz { get; private set; }
        public long MaxClintz { get; private set; }
        /// <summary>
        /// Set only by SetClan; it counts toward HasAppliedFilters but not toward
        /// AppliedFiltersCount.
        /// </summary>
        public bool CustomClan { get; private set; }
        public bool ShowCommons { get; private set; } = true;
        public bool ShowUncommons { get; private set; } = true;
        public bool ShowRares { get; private set; } = true;
        public bool ShowLegendaries { get; private set; } = true;
        public bool ShowCollectors { get; private set; } = true;
        /// <summary>
        /// Index into SaleKinds; kept even while lots are closed, so the filter takes effect again
        /// once they reopen.
        /// </summary>
        public int SaleKindIndex { get; private set; }
        public bool HideNegotiableSetting { get; private set; }

        /// <summary>
        /// The sale-kind preference the browser filters by. While lots are closed it
        /// resolves to "all" (but is kept, so the filter returns when they open again).
        /// </summary>
        public string SaleKind => data.LotsOpen ? SaleKinds[Clamp(SaleKindIndex, 0, SaleKinds.Length - 1)] : "all";

        /// <summary>The hide-negotiable setting, effective only while lots are open.</summary>
        public bool HideNegotiable => data.LotsOpen && HideNegotiableSetting;

        /// <summary>
        /// The next four fields are site filters; they are never written to the preferences string
        /// and are cleared only by ResetSiteFilters.
        /// </summary>
        public bool OnlyBoosted { get; private set; }
        public bool OnlyAffordable { get; private set; }
        public int ArtistId { get; private set; }
        public int SpecialIndex { get; private set; }
        /// <summary>
        /// Null until EnsureFormatsLoaded completes; after that, entry 0 is the no-restrictions
        /// format inserted by the loader.
        /// </summary>
        public List<DeckFormat> Formats { get; private set; }
        public int FormatIndex { get; private set; }
        /// <summary>
        /// Format ID read from preferences, kept so the matching list position can be found once
        /// the formats arrive.
        /// </summary>
        public int SavedFormatID { get; private set; }

        /// <summary>
        /// Index 0 is the no-restrictions entry, so it yields null just like an unloaded list or an
        /// out-of-range index, and a null format is saved as ID 0.
        /// </summary>
        public DeckFormat CurrentFormat => Formats != null && FormatIndex > 0 && FormatIndex < Formats.Count ? Formats[FormatIndex] : null;

        public event Action<MarketOfferFiltersChange> Changed;

        public MarketOfferFiltersPresenter(IMarketOfferFiltersData data, IMarketOfferFiltersHost host)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);

        /// <summary>
        /// Subscribers get only a Controls change; list contents are refreshed through the host,
        /// not through this event.
        /// </summary>
        void Repaint() => Changed?.Invoke(MarketOfferFiltersChange.Controls);

        /// <summary>
        /// Runs onLoaded at once if formats are already present; otherwise it runs only after the
        /// asynchronous load callback.
        /// </summary>
        public void EnsureFormatsLoaded(System.Action onLoaded)
        {
            if (Formats != null) { onLoaded?.Invoke(); return; }
            data.LoadFormats(f =>
            {
                Formats = f;
                // Inserting at position 0 shifts every loaded format up by one, which is why a
                // FormatIndex of 0 always means no restriction.
                Formats.Insert(0, data.NoRestrictions());
                // FindIndex gives -1 for a saved ID that is no longer offered, and Math.Max turns
                // that into 0; for example, saved ID 42 absent from the list selects no
                // restriction.
                FormatIndex = SavedFormatID > 0
                    ? Math.Max(0, Formats.FindIndex(d => d.ID == SavedFormatID))
                    : 0;
                onLoaded?.Invoke();
            });
        }

        public void Start()
        {
            LoadPrefs();
            // Formats are fetched eagerly only when a format was saved, so the host can re-apply
            // filters with that format once it resolves.
            if (SavedFormatID > 0) EnsureFormatsLoaded(host.ApplyFiltersIfShown);
        }

        void LoadPrefs()
        {
            // An absent or empty string leaves every property at its declared default.
            string s = data.SavedFilters ?? "";
            if (string.IsNullOrEmpty(s)) return;
            string[] p = s.Split('|');
            // Fields 0–16 are required. Format, sale kind and hide-negotiable are optional
            // trailing fields, so a 17-field string loads with format ID 0 and sale kind "all".
            if (p.Length < LastEdition) return;
            // Fields are assigned in order, so a parse failure midway keeps the values already
            // read and then discards the stored string.
            try
            {
                // Booleans are stored as "1" or "0"; any other text reads as false without raising
                // an error.
                SortByIndex = int.Parse(p[0]); SortByDesc = p[1] == "1";
                OwnedIndex = int.Parse(p[2]); EditionIndex = int.Parse(p[3]);
                PowerMin = int.Parse(p[4]); PowerMax = int.Parse(p[5]);
                DamagesMin = int.Parse(p[6]); DamagesMax = int.Parse(p[7]);
                StarsMin = int.Parse(p[8]); StarsMax = int.Parse(p[9]);
                MinClintz = long.Parse(p[10]); MaxClintz = long.Parse(p[11]);
                ShowCommons = p[12] == "1"; ShowUncommons = p[13] == "1";
                ShowRares = p[14] == "1"; ShowLegendaries = p[15] == "1"; ShowCollectors = p[16] == "1";
                SavedFormatID = p.Length > LastEdition ? int.Parse(p[LastEdition]) : 0;
                // Clamped so that a stored sale kind of 5 becomes 2 ("lot") instead of indexing
                // past SaleKinds.
                SaleKindIndex = p.Length > LastEdition + 1 ? Clamp(int.Parse(p[LastEdition + 1]), 0, SaleKinds.Length - 1) : 0;
                HideNegotiableSetting = p.Length > LastEdition + 2 && p[LastEdition + 2] == "1";
            }
            catch (Exception) { data.SavedFilters = null; }
        }

        /// <summary>
        /// Writes all 20 fields in the order LoadPrefs reads them; the format is stored by ID
        /// rather than by list position, because positions depend on load order.
        /// </summary>
        void SavePrefs()
        {
            data.SavedFilters = string.Join("|", new[]{SortByIndex.ToString(),SortByDesc?"1":"0",OwnedIndex.ToString(),EditionIndex.ToString(),
                PowerMin.ToString(),PowerMax.ToString(),DamagesMin.ToString(),DamagesMax.ToString(),StarsMin.ToString(),StarsMax.ToString(),
                MinClintz.ToString(),MaxClintz.ToString(),
                (ShowCommons?"1":"0"),(ShowUncommons?"1":"0"),(ShowRares?"1":"0"),(ShowLegendaries?"1":"0"),(ShowCollectors?"1":"0"),
                (CurrentFormat != null ? CurrentFormat.ID : 0).ToString(),SaleKindIndex.ToString(),
                (HideNegotiableSetting ? "1" : "0")});
        }

        public bool HasAppliedFilters()
        {
            // Returns true at the first non-default setting; the defaults checked here must match
            // the values that ResetFiltersForSheet restores.
            if (FormatIndex > 0) return true;
            if (SortByIndex > 0) return true;
            if (SortByDesc) return true;
            if (OwnedIndex > 0) return true;
            if (EditionIndex > 0) return true;
            if (PowerMin != 1) return true;
            if (PowerMax != 9) return true;
            if (DamagesMin != 1) return true;
            if (DamagesMax != 9) return true;
            if (StarsMin != 1) return true;
            if (StarsMax != 5) return true;
            // A price bound is active whenever it is positive, so a minimum of 1 already counts as
            // applied.
            if (MinClintz > 0) return true;
            if (MaxClintz > 0) return true;
            if (!ShowCommons || !ShowUncommons || !ShowRares || !ShowLegendaries || !ShowCollectors) return true;
            if (CustomClan) return true;
            // Uses the effective sale properties, so while lots are closed a saved "unit"
            // preference does not count.
            if (SaleKind != "all" || HideNegotiable) return true;
            return false;
        }

        /// <summary>
        /// Counts filter groups rather than fields: PowerMin 3 with PowerMax 7 adds one, and sort
        /// index with sort direction together add one. Clan is not counted.
        /// </summary>
        public int AppliedFiltersCount()
        {
            int n = 0;
            if (FormatIndex > 0) n++;
            if (SortByIndex > 0 || SortByDesc) n++;
            if (OwnedIndex > 0) n++;
            if (EditionIndex > 0) n++;
            if (PowerMin != 1 || PowerMax != 9) n++;
            if (DamagesMin != 1 || DamagesMax != 9) n++;
            if (StarsMin != 1 || StarsMax != 5) n++;
            if (MinClintz > 0 || MaxClintz > 0) n++;
            if (!ShowCommons || !ShowUncommons || !ShowRares || !ShowLegendaries || !ShowCollectors) n++;
            if (SaleKind != "all") n++;
            if (HideNegotiable) n++;
            return n;
        }

        /// <summary>Sheet-only reset: no list reload, no browser clan change.</summary>
        public void ResetFiltersForSheet()
        {
            // SavedFormatID is cleared as well, so a later format load cannot bring back the old
            // format.
            FormatIndex = 0; SavedFormatID = 0;
            SortByIndex = 0; SortByDesc = false; OwnedIndex = 0; EditionIndex = 0;
            PowerMin = 1; PowerMax = 9; DamagesMin = 1; DamagesMax = 9; StarsMin = 1; StarsMax = 5;
            MinClintz = 0; MaxClintz = 0;
            ShowCommons = true; ShowUncommons = true; ShowRares = true; ShowLegendaries = true; ShowCollectors = true;
            SaleKindIndex = 0; HideNegotiableSetting = false;
            // Saves and repaints but does not contact the host, so the visible list keeps its old
            // filtering until something else re-applies it.
            SavePrefs(); Repaint();
        }

        /// <summary>Sets the sale preferences without touching the list.</summary>
        public void SetSaleFilters(int kind, bool hide)
        {
            // Only clamps and stores the values; nothing is saved or re-filtered until
            // ApplySaleFilters or another saving call runs.
            SaleKindIndex = Clamp(kind, 0, SaleKinds.Length - 1);
            HideNegotiableSetting = hide;
        }

        /// <summary>
        /// Reset, list included: reloads when the edition was not the default,
        /// otherwise re-filters.
        /// </summary>
        public void ResetAllFilters()
        {
            // Captured before the reset, because the reset forces EditionIndex to 0 and the
            // difference could no longer be seen afterwards.
            bool editionChanged = EditionIndex != 0;
            ResetFiltersForSheet();
            // A non-default edition means a different card set was loaded, so the list is reloaded
            // rather than just filtered.
            if (editionChanged) host.Reload();
            else host.ApplyFilters();
        }

        /// <summary>Applies the sheet's sort, owned, edition, price, rarity, level
        /// and format settings at once.</summary>
        public void ApplyFromSheet(int starsMn, int starsMx, int powerMn, int powerMx, int damMn, int damMx,
            bool com, bool unc, bool rar, bool leg, bool col, int edition, int sort, bool desc, int owned,
            long minC, long maxC, int format)
        {
            // Before formats load, any requested format falls back to 0; afterwards the index is
            // clamped, so 99 with five entries becomes 4.
            FormatIndex = Formats == null ? 0 : Clamp(format, 0, Formats.Count - 1);
            StarsMin = starsMn; StarsMax = starsMx; PowerMin = powerMn; PowerMax = powerMx;
            DamagesMin = damMn; DamagesMax = damMx;
            ShowCommons = com; ShowUncommons = unc; ShowRares = rar; ShowLegendaries = leg; ShowCollectors = col;
            // Compared before assignment so the host can choose between reload and filter after
            // SavePrefs has stored the new state.
            bool changedEdition = EditionIndex != edition;
            EditionIndex = edition; SortByIndex = sort; SortByDesc = desc; OwnedIndex = owned;
            MinClintz = minC; MaxClintz = maxC;
            SavePrefs();
            // A change of edition reloads.
            if (changedEdition) host.Reload();
            else host.ApplyFilters();
            // Repaints after the host call, so the controls reflect the new state once the list
            // request has been issued.
            Repaint();
        }

        /// <summary>
        /// Shared tail of most setters: re-filter through the host, then repaint the controls.
        /// </summary>
        void Filtered()
        {
            host.ApplyFilters();
            Repaint();
        }

        // ---------- Market browser: filtering + sorting ----------

        public void SetSortBy(int i) { SortByIndex = i; Filtered(); }
        /// <summary>
        /// Like SetSortBy and FlipSortOrder, this does not call SavePrefs, so the value is stored
        /// only when a later saving call writes the whole state.
        /// </summary>
        public void SetOwned(int i) { OwnedIndex = i; Filtered(); }
        /// <summary>
        /// An edition change goes through Reload instead of ApplyFilters, matching the rule used in
        /// ApplyFromSheet and ResetAllFilters.
        /// </summary>
        public void SetEdition(int i) { EditionIndex = i; host.Reload(); Repaint(); }
        public void FlipSortOrder() { SortByDesc = !SortByDesc; Filtered(); }
        /// <summary>
        /// The site filters re-filter the list but raise no Changed event and are never persisted.
        /// </summary>
        public void SetOnlyBoosted(bool on) { OnlyBoosted = on; host.ApplyFilters(); }
        public void SetOnlyAffordable(bool on) { OnlyAffordable = on; host.ApplyFilters(); }
        public void SetArtist(int id) { ArtistId = id; host.ApplyFilters(); }
        public void SetSpecial(int i) { SpecialIndex = i; host.ApplyFilters(); }
        public void SetSortDesc(bool desc) { SortByDesc = desc; SavePrefs(); Filtered(); }
        public void SetRarityOnly(int rarity)
        {
            // A negative rarity shows all five; 0 to 4 shows exactly one, e.g. 2 keeps only rares.
            // A value above 4 hides every rarity.
            ShowCommons = rarity < 0 || rarity == 0;
            ShowUncommons = rarity < 0 || rarity == 1;
            ShowRares = rarity < 0 || rarity == 2;
            ShowLegendaries = rarity < 0 || rarity == 3;
            ShowCollectors = rarity < 0 || rarity == 4;
            SavePrefs(); Filtered();
        }
        public void SetLevelMax(int level)
        {
            // Pins the star range to one level, e.g. 3 gives 3–3; zero or a negative level
            // restores the full 1–5 range.
            StarsMin = level > 0 ? level : 1;
            StarsMax = level > 0 ? level : 5;
            SavePrefs(); Filtered();
        }
        public void SetFormat(int i) { FormatIndex = Formats == null ? 0 : Clamp(i, 0, Formats.Count - 1); SavePrefs(); Filtered(); }
        /// <summary>
        /// Negatives become 0, which turns that bound off. A positive maximum below the minimum is
        /// raised to it, e.g. min 500 and max 200 give 500–500.
        /// </summary>
        public void SetPriceRange(long min, long max)
        {
            MinClintz = Math.Max(0, min);
            MaxClintz = Math.Max(0, max);
            if (MaxClintz > 0 && MaxClintz < MinClintz) MaxClintz = MinClintz;
            SavePrefs(); Filtered();
        }
        public void ApplySaleFilters(int kind, bool hide)
        {
            // Delegates clamping to SetSaleFilters, then persists the result and refreshes the
            // list.
            SetSaleFilters(kind, hide);
            SavePrefs(); Filtered();
        }
        public void ResetSiteFilters()
        {
            // Site filters are cleared before ResetAllFilters, so the reload or re-filter it
            // triggers already runs without them.
            OnlyBoosted = OnlyAffordable = false; ArtistId = SpecialIndex = 0;
            ResetAllFilters();
        }
        /// <summary>
        /// The float-to-int cast truncates toward zero, so a slider value of 3.7 becomes 3; these
        /// range setters do not save.
        /// </summary>
        public void SetPower(float min, float max) { PowerMin = (int)min; PowerMax = (int)max; Filtered(); }
        public void SetDamages(float min, float max) { DamagesMin = (int)min; DamagesMax = (int)max; Filtered(); }
        public void SetStars(float min, float max) { StarsMin = (int)min; StarsMax = (int)max; Filtered(); }
        public void ToggleCommons() { ShowCommons = !ShowCommons; Filtered(); }
        public void ToggleUncommons() { ShowUncommons = !ShowUncommons; Filtered(); }
        public void ToggleRares() { ShowRares = !ShowRares; Filtered(); }
        public void ToggleLegendaries() { ShowLegendaries = !ShowLegendaries; Filtered(); }
        public void ToggleCollectors() { ShowCollectors = !ShowCollectors; Filtered(); }
        /// <summary>
        /// TryParse leaves v at 0 for empty or non-numeric text, so clearing the box switches the
        /// minimum off instead of failing.
        /// </summary>
        public void OnMinClintzChanged(string min)
        {
            long.TryParse(min, out long v);
            MinClintz = v;
            // Only a positive maximum is pulled up; a maximum of 0 stays off whatever the minimum
            // is.
            if (MaxClintz > 0 && MaxClintz < MinClintz) MaxClintz = MinClintz;
            Filtered();
        }
        public void OnMaxClintzChanged(string max)
        {
            long.TryParse(max, out long v);
            MaxClintz = v;
            // Typing a maximum below the current minimum, e.g. 100 against a minimum of 300, sets
            // the maximum to 300.
            if (MaxClintz > 0 && MaxClintz < MinClintz) MaxClintz = MinClintz;
            Filtered();
        }

        /// <summary>
        /// Array positions are the SortByIndex values handled by the switch in Filter, so
        /// reordering these entries changes which sort each index applies.
        /// </summary>
        public static readonly string[] SortKeys = { T._TAG("Price"), T._TAG("Name"), T._TAG("Rarity"), T._TAG("Power"), T._TAG("Damages"), T._TAG("Nb. Owned"), T._TAG("Release date") };
        /// <summary>
        /// Array positions are the OwnedIndex values tested in ShouldDisable.
        /// </summary>
        public static readonly string[] OwnedKeys = { T._TAG("All"), T._TAG("Owned"), T._TAG("Missing"), T._TAG("Duplicates"), T._TAG("Full set"), T._TAG("Missing evolutions") };
        public static readonly string AllEditionsKey = T._TAG("All");
        public static readonly string AllShinyKey = T._TAG("All shiny editions");

        /// <summary>What a market edition is made of: the rarity and skin state filters,
        /// and which special card flags it requires.</summary>
        public static MarketEditionSpec Edition(int index) => new MarketEditionSpec
        {
            Rarity = EditionRarity(index),
            State = EditionState(index),
            Meteora = index == 1 || index == 2 || index == 9,
            Leader = index == 1 || index == 2 || index == 10,
            Oculus = index == 1 || index == 2 || index == 11,
            Noel = index == 1 || index == 2 || index == 12,
            Miss = index == 1 || index == 2 || index == 13,
        };

        /// <summary>The rarity an edition pins, or Common where the edition has no
        /// rarity of its own.</summary>
        public static RarityConfig.RARITIES EditionRarity(int index)
        {
            // Only editions 4–7, 14 and 16 pin a rarity; for every other edition, Common is just a
            // placeholder.
            if (index == 4 || index == 5 || index == 6 || index == 7 || index == 16) return RarityConfig.RARITIES.Collector;
            if (index == 14) return RarityConfig.RARITIES.Legendary;
            return RarityConfig.RARITIES.Common;
        }

        /// <summary>The skin-state filter string of an edition.</summary>
        public static string EditionState(int index)
        {
            // Index 1 falls through to "", which is also what EditionStates returns for it as its
            // only state.
            switch (index)
            {
                case 2: return "shiny";
                case 3:
                case 4: return "p";
                case 5:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14: return "m1";
                case 6: return "m2";
                case 7: return "m3";
                case 8: return "i";
                case 15:
                case 16: return "s";
                case 17: return "rp";
                default: return "";
            }
        }

        /// <summary>Edition filters this owner's unlocked skins allow; the first three
        /// are always available.</summary>
        public List<int> AvailableEditionIndexes()
        {
            // Editions 0–2 are added unconditionally; each later edition is added only when every
            // unlock its spec requires is present. For example, 14 needs "legendary" and 17 needs
            // "rampage".
            var unlocked = data.UnlockedSkins;
            var list = new List<int> { 0, 1, 2 };
            // Editions whose spec has no flag, no Legendary rarity and no "rp" state, such as 3–8,
            // 15 and 16, are always added.
            for (int i = 3; i <= LastEdition; i++)
            {
                MarketEditionSpec e = Edition(i);
                if (e.Meteora && !unlocked.Contains("meteora")) continue;
                if (e.Leader && !unlocked.Contains("leader")) continue;
                if (e.Oculus && !unlocked.Contains("oculus")) continue;
                if (e.Noel && !unlocked.Contains("noel")) continue;
                if (e.Miss && !unlocked.Contains("miss")) continue;
                if (e.Rarity == RarityConfig.RARITIES.Legendary && !unlocked.Contains("legendary")) continue;
                if (e.State.Equals("rp") && !unlocked.Contains("rampage")) continue;
                list.Add(i);
            }
            return list;
        }

        /// <summary>
        /// Only editions above 2 have a specific skin state; 0 and 2 span several states, and 1 has
        /// none.
        /// </summary>
        public bool HasEditionStateFilter => EditionIndex > 2;
        public string ActiveEditionState => EditionIndex > 2 ? EditionState(EditionIndex) : "";

        /// <summary>The state filter the offers feed takes for the current edition.</summary>
        public string OffersStateFilter => EditionIndex == 1 ? "" : (EditionIndex > 2 ? EditionState(EditionIndex) : "all");

        /// <summary>Whether one offer matches the current edition: shiny means a
        /// non-empty state and nothing else.</summary>
        public bool OfferMatchesEdition(MarketOffer offer) => EditionIndex != 2 || !string.IsNullOrEmpty(offer.State);

        /// <summary>The states the current edition covers: every state under edition 0,
        /// every non-empty one under shiny, otherwise the edition's own state.</summary>
        IEnumerable<string> EditionStates()
        {
            // Edition 0 covers every state, and shiny (2) covers every non-empty one; these sets
            // feed the lot, negotiable, ownership and listing queries below.
            if (EditionIndex == 0) return RarityConfig.STATES;
            if (EditionIndex == 2) return RarityConfig.STATES.Where(s => !s.Equals(""));
            return new List<string> { EditionState(EditionIndex) };
        }

        /// <summary>
        /// Sums per-state counts, so under edition 0 a card with 2 lots in one state and 3 in
        /// another reports 5.
        /// </summary>
        public int LotsForEdition(MarketData market) => EditionStates().Sum(s => market.LotOffersForState(s));
        public int NegotiableForEdition(MarketData market) => EditionStates().Sum(s => market.NegotiableOffersForState(s));

        /// <summary>The minimum price over all states under edition 0 and shiny,
        /// otherwise the price of the edition's own state.</summary>
        public long PriceForEdition(MarketData market)
        {
            if (market == null) return 0;
            // The two multi-state editions use the overall minimum price instead of a single
            // state's price.
            if (EditionIndex == 0 || EditionIndex == 2) return market.GetMinPrice();
            return market.GetPriceForState(EditionState(EditionIndex));
        }

        /// <summary>Sums the owned copies of one level over every state the current edition covers.</summary>
        int OwnedForEdition(CollectionData collection, int level)
        {
            // A card with no collection data counts as owning nothing.
            if (collection == null) return 0;
            int total = 0;
            foreach (string s in EditionStates()) total += collection.GetOwnedForLevel(level, s);
            return total;
        }

        int TotalOwnedForEdition(CollectionData collection)
        {
            int total = 0;
            // Levels 1–5 are summed whatever the card's own level range is.
            for (int level = 1; level <= 5; level++) total += OwnedForEdition(collection, level);
            return total;
        }

        /// <summary>Missing when nothing is owned under the edition; under shiny also
        /// when a state on sale has no owned copy.</summary>
        bool MissingForEdition(CardInMarket card)
        {
            // Under any edition, owning nothing in the covered states makes the card missing.
            if (TotalOwnedForEdition(card.CollectionData) <= 0) return true;
            // Only the shiny edition looks further; other editions stop at the total check.
            if (EditionIndex != 2 || card.MarketData == null) return false;
            foreach (string s in EditionStates())
            {
                // A state with no sales is skipped, since there is nothing to buy there.
                if (card.MarketData.GetSalesForState(s) > 0)
                {
                    int owned = 0;
                    for (int level = 1; level <= 5 && card.CollectionData != null; level++) owned += card.CollectionData.GetOwnedForLevel(level, s);
                    if (owned <= 0) return true;
                }
            }
            return false;
        }

        /// <summary>True when, for a state, some but not all evolution levels of the
        /// card are owned.</summary>
        bool MissingEvolutionsForEdition(CardInMarket card)
        {
            CollectionData owned = card.CollectionData;
            // Without collection data nothing is owned, and a card owning nothing is not missing
            // evolutions.
            if (owned == null) return false;
            // Under edition 0 and shiny, states without sales are skipped.
            bool gated = EditionIndex == 0 || EditionIndex == 2;
            foreach (string s in EditionStates())
            {
                if (gated && card.MarketData != null && card.MarketData.GetSalesForState(s) <= 0) continue;
                int perState = 0;
                bool missing = false;
                for (int level = card.LevelMin; level <= card.LevelMax; level++)
                {
                    int copies = owned.GetOwnedForLevel(level, s);
                    perState += copies;
                    if (copies <= 0) missing = true;
                }
                // Needs at least one owned level and at least one empty level in the same state;
                // for levels 1–3 with copies 2, 0 and 1 the result is true, while 0, 0, 0 gives
                // false.
                if (perState > 0 && missing) return true;
            }
            return false;
        }

        /// <summary>The largest owned count of one level in any single state the edition covers.</summary>
        int MostOwnedOfOneState(CollectionData collection, int level)
        {
            // Serves the duplicates filter, which needs more than one copy of the card's level
            // within a single state, not spread across states.
            if (collection == null) return 0;
            int most = 0;
            foreach (string s in EditionStates()) most = Math.Max(most, collection.GetOwnedForLevel(level, s));
            return most;
        }

        /// <summary>
        /// A null clan or a clan with ID 0 means all clans, so CustomClan stays false.
        /// </summary>
        public void SetClan(Clan clan) => CustomClan = clan != null && clan.ID != 0;

        public List<CardInMarket> Filter(Clan clan, List<CardInMarket> cards)
        {
            List<CardInMarket> list = new List<CardInMarket>();
            // ID 0 is treated as no clan restriction, matching SetClan.
            if (clan == null || clan.ID == 0)
            {
                foreach (CardInMarket card in cards) if (!ShouldDisable(card)) list.Add(card);
            }
            else
            {
                foreach (CardInMarket card in cards.Where(c => c.ClanID == clan.ID)) if (!ShouldDisable(card)) list.Add(card);
            }

            switch (SortByIndex)
            {
                case 0:
                    // Ascending order maps prices of 0 or less to long.MaxValue, so unpriced cards
                    // sort last; descending leaves them at 0, which also puts them last.
                    if (SortByDesc) list = list.OrderByDescending(c => PriceForEdition(c.MarketData)).ToList();
                    else list = list.OrderBy(c => { long v = PriceForEdition(c.MarketData); return v <= 0 ? long.MaxValue : v; }).ToList();
                    break;
                case 1:
                    // The LINQ ordering used here is stable, so cards with equal keys keep the
                    // order they had after filtering.
                    list = SortByDesc ? list.OrderByDescending(c => c.Name).ToList() : list.OrderBy(c => c.Name).ToList();
                    break;
                case 2:
                    list = SortByDesc ? list.OrderByDescending(c => c.Rarity).ToList() : list.OrderBy(c => c.Rarity).ToList();
                    break;
                case 3:
                    list = SortByDesc ? list.OrderByDescending(c => c.GetEvo().Power).ToList() : list.OrderBy(c => c.GetEvo().Power).ToList();
                    break;
                case 4:
                    list = SortByDesc ? list.OrderByDescending(c => c.GetEvo().Damages).ToList() : list.OrderBy(c => c.GetEvo().Damages).ToList();
                    break;
                case 5:
                    // Cards without collection data sort as owning 0 copies.
                    list = SortByDesc ? list.OrderByDescending(c => c.CollectionData?.TotalOwned ?? 0).ToList() : list.OrderBy(c => c.CollectionData?.TotalOwned ?? 0).ToList();
                    break;
                case 6:
                    // Ties on release time are broken by ID in the opposite direction to the main
                    // order, so equal timestamps still give a fixed order.
                    list = SortByDesc ? list.OrderByDescending(c => c.TimestampAvailable).ThenBy(c => c.ID).ToList() : list.OrderBy(c => c.TimestampAvailable).ThenByDescending(c => c.ID).ToList();
                    break;
            }
            return list;
        }

        /// <summary>
        /// Returns true when the card must be hidden. The checks run in order (format, edition,
        /// search text, ownership, stats, price, rarity, sale listing, site filters), and the first
        /// one that fails decides.
        /// </summary>
        public bool ShouldDisable(CardInMarket card)
        {
            int edition = EditionIndex;
            MarketEditionSpec spec = Edition(edition);
            if (data.FormatExcludes(CurrentFormat, card)) return true;
            // The shiny edition hides cards with an empty state, as OfferMatchesEdition does for
            // single offers.
            if (edition == 2 && string.IsNullOrEmpty(card.State)) return true;
            // Editions that pin a rarity.
            if ((edition == 4 || edition == 5 || edition == 6 || edition == 7) && card.Rarity != spec.Rarity) return true;
            if (edition == 14 && card.Rarity != spec.Rarity) return true;
            // Edition 15 pins no rarity; it only excludes Collector cards.
            if (edition == 15 && card.Rarity == RarityConfig.RARITIES.Collector) return true;
            if (edition == 16 && card.Rarity != spec.Rarity) return true;
            // Above edition 3, each special flag must equal the spec's flag exactly. For example,
            // edition 9 needs IsMeteora true and the other four false, and edition 5 needs all
            // five false.
            if (edition > 3 && card.IsMeteora != spec.Meteora) return true;
            if (edition > 3 && card.IsLeader != spec.Leader) return true;
            if (edition > 3 && card.IsOculus != spec.Oculus) return true;
            if (edition > 3 && card.IsNoel != spec.Noel) return true;
            if (edition > 3 && card.IsMiss != spec.Miss) return true;

            string s = data.SearchText;
            // An empty search matches everything; otherwise, a case-insensitive hit in the card
            // name, clan name, ability text or clan bonus text keeps the card.
            bool match = s.Equals("") ? true : (card.Name.Contains(s, StringComparison.OrdinalIgnoreCase) || card.Clan.Name.Contains(s, StringComparison.OrdinalIgnoreCase) || card.GetEvo().GetCurrentAbility().Description.Contains(s, StringComparison.OrdinalIgnoreCase) || card.Clan.GetCurrentBonus().Description.Contains(s, StringComparison.OrdinalIgnoreCase));
            if (!match) return true;

            if (OwnedIndex == 1 && TotalOwnedForEdition(card.CollectionData) <= 0) return true;
            if (OwnedIndex == 2 && !MissingForEdition(card)) return true;
            // The duplicates filter tests only the card's current level, using the largest count
            // within any single covered state.
            if (OwnedIndex == 3 && MostOwnedOfOneState(card.CollectionData, card.Level) <= 1) return true;
            if (OwnedIndex == 4)
            {
                // The full-set filter requires at least one copy of every level from LevelMin to
                // LevelMax across the covered states.
                for (int i = card.LevelMin; i <= card.LevelMax; i++) if (OwnedForEdition(card.CollectionData, i) <= 0) return true;
            }
            if (OwnedIndex == 5 && !MissingEvolutionsForEdition(card)) return true;

            CardEvo evo = card.GetEvo();
            if (evo.Power < PowerMin || evo.Power > PowerMax) return true;
            if (evo.Damages < DamagesMin || evo.Damages > DamagesMax) return true;
            if (card.Level < StarsMin || evo.Level > StarsMax) return true;
            // Both price checks use the edition's price and are skipped when the bound is 0.
            if (MinClintz > 0 && PriceForEdition(card.MarketData) < MinClintz) return true;
            if (MaxClintz > 0 && PriceForEdition(card.MarketData) > MaxClintz) return true;

            if (!ShowCommons && card.Rarity == RarityConfig.RARITIES.Common) return true;
            if (!ShowUncommons && card.Rarity == RarityConfig.RARITIES.Uncommon) return true;
            if (!ShowRares && card.Rarity == RarityConfig.RARITIES.Rare) return true;
            if (!ShowLegendaries && card.Rarity == RarityConfig.RARITIES.Legendary) return true;
            if (!ShowCollectors && card.Rarity == RarityConfig.RARITIES.Collector) return true;
            // Cards without market data skip the listing check; the others must be listed in a
            // covered state for the effective sale kind and negotiable setting.
            if (card.MarketData != null && !card.MarketData.IsListed(EditionStates(), SaleKind, HideNegotiable)) return true;

            // Site filters.
            if (OnlyBoosted && !data.IsBoosted(card.ID)) return true;
            if (OnlyAffordable)
            {
                long price = PriceForEdition(card.MarketData);
                long? clintz = data.PlayerClintz;
                // Hides unpriced cards, and also all cards while the player's balance is unknown.
                if (price <= 0 || !clintz.HasValue || price > clintz.Value) return true;
            }
            // Artist 0 means any artist; a positive ID hides cards that have no artist.
            if (ArtistId > 0 && (card.Artist == null || card.Artist.ID != ArtistId)) return true;
            if (SpecialExcludes(card)) return true;
            return false;
        }

        /// <summary>The special selector order: All, Leaders, Christmas, Miss, Meteora.</summary>
        bool SpecialExcludes(CardInMarket card)
        {
            // Index 0 and any unknown value apply no special filter.
            switch (SpecialIndex)
            {
                case 1: return !card.IsLeader;
                case 2: return !card.IsNoel;
                case 3: return !card.IsMiss;
                case 4: return !card.IsMeteora;
                default: return false;
            }
        }

        /// <summary>
        /// Builds a compact one-line dump of every filter; the defaults give "sort=0a owned=0
        /// edition=0 format=0 power=1-9 damages=1-9 stars=1-5 price=0-0 rarities=CURLX sale=0
        /// site=0/0 clan=False".
        /// </summary>
        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("sort=").Append(SortByIndex).Append(SortByDesc ? "d" : "a").Append(" owned=").Append(OwnedIndex);
            sb.Append(" edition=").Append(EditionIndex).Append(" format=").Append(FormatIndex);
            sb.Append(" power=").Append(PowerMin).Append('-').Append(PowerMax);
            sb.Append(" damages=").Append(DamagesMin).Append('-').Append(DamagesMax);
            sb.Append(" stars=").Append(StarsMin).Append('-').Append(StarsMax);
            sb.Append(" price=").Append(MinClintz).Append('-').Append(MaxClintz);
            sb.Append(" rarities=").Append(ShowCommons ? 'C' : '-').Append(ShowUncommons ? 'U' : '-').Append(ShowRares ? 'R' : '-').Append(ShowLegendaries ? 'L' : '-').Append(ShowCollectors ? 'X' : '-');
            // The raw sale preference is shown, not the effective SaleKind that depends on lots
            // being open.
            sb.Append(" sale=").Append(SaleKindIndex).Append(HideNegotiableSetting ? "h" : "");
            sb.Append(" site=").Append(OnlyBoosted ? "b" : "").Append(OnlyAffordable ? "a" : "").Append(ArtistId).Append('/').Append(SpecialIndex);
            sb.Append(" clan=").Append(CustomClan);
            return sb.ToString();
        }

        /// <summary>
        /// Dropping all subscribers means no view is called, or kept referenced through this event,
        /// after disposal.
        /// </summary>
        public void Dispose() => Changed = null;
    }
}
