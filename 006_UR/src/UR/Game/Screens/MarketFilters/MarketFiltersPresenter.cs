using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.MarketFilters {
    /// Search-sheet stage: a pure-data snapshot of the source's filters (the view mutates this copy;
    /// Apply copies it onto the source). Indexes match MarketFiltersPresenter.SortKeys / DirectionKeys /
    /// OwnedKeys / SaleKindKeys.
    public sealed class MarketFiltersStage {
        public int StarsMin, StarsMax;
        public int PowerMin, PowerMax;
        public int DamMin, DamMax;
        public bool Com, Unc, Rar, Leg, Col;
        public int Format;        // index into FormatNames
        public int Edition;       // the source's edition index
        public int Sort;          // index into MarketFiltersPresenter.SortKeys
        public bool Desc;         // Direction (Ascending/Descending)
        public int Owned;         // index into MarketFiltersPresenter.OwnedKeys
        public long MinC, MaxC;   // price range
        public int SaleKind;      // index into MarketFiltersPresenter.SaleKindKeys (lot mode only)
        public bool HideNego;     // "Hide on negociation" (lot mode only)
    }

    /// Search-sheet presenter: stages the source's filters, lets the view edit them, applies or resets them.
    public sealed class MarketFiltersPresenter : IDisposable {
        private readonly IMarketFiltersSource source;
        private readonly IMarketFiltersHost host;

        public MarketFiltersPresenter(IMarketFiltersSource source, IMarketFiltersHost host) {
            this.source = source ?? throw new ArgumentNullException("source");
            this.host = host ?? throw new ArgumentNullException("host");
        }

        /// option keys of the select rows
        public static readonly string[] SortKeys = new string[] { T._TAG("Price"), T._TAG("Name"), T._TAG("Rarity"), T._TAG("Power"), T._TAG("Damages"), T._TAG("Nb. Owned"), T._TAG("Release date") };
        public static readonly string[] DirectionKeys = new string[] { T._TAG("Ascending"), T._TAG("Descending") };
        public static readonly string[] OwnedKeys = new string[] { T._TAG("All"), T._TAG("Owned"), T._TAG("Missing"), T._TAG("Duplicates"), T._TAG("Full set"), T._TAG("Missing evolutions") };
        public static readonly string[] SaleKindKeys = new string[] { T._TAG("All sales"), T._TAG("Sold one by one"), T._TAG("Sold in lots") };
        /// The Format select's name list loads asynchronously; until it arrives FormatNames holds this placeholder so
        /// the select is visible (and openable) on the first open.
        public static readonly string LoadingKey = T._TAG("Loading...");

        // ------------------------------------------------------------------ lifecycle

        public event Action<MarketFiltersChange> Changed;
        /// the live copy the view binds; the view mutates this and Apply copies it onto the source.
        public MarketFiltersStage Stage { get; private set; } = new MarketFiltersStage();
        public List<string> FormatNames { get; private set; } = new List<string>();
        public List<int> EditionIndexes { get; private set; } = new List<int>();   // EditionIndexes[k] = the source's edition index at option position k
        public List<string> Editions { get; private set; } = new List<string>();
        /// while true the Format select reads "Loading..."
        public bool FormatsLoading { get; private set; }
        /// Edition position in the current options
        public int EditionPos { get; private set; }
        public bool IsOpen { get; private set; }

        public bool SourceAvailable { get { return source.Available; } }
        /// lot mode: the sale-kind / negotiable rows apply
        public bool LotsOpen { get { return source.LotsOpen; } }

        /// <summary>
        /// Gives a non-negative index for any i, so stepping back from 0 lands on the last option.
        /// Example: Wrap(-1, 3) = 2. An empty list yields 0.
        /// </summary>
        public static int Wrap(int i, int count) {
            return count > 0 ? (i % count + count) % count : 0;
        }

        private void Raise() { var e = Changed; if (e != null) e(MarketFiltersChange.Body); }

        // ------------------------------------------------------------------ open / close / validate / reset

        /// Copy the source's current filters into the stage (no-op without a source — the presenter stays closed).
        public bool Open() {
            if (!source.Available) return false;
            // Stage is replaced with what the source returns, so edits left over from an earlier
            // unapplied session are dropped.
            Stage = source.Read();
            IsOpen = true;
            Raise();
            return true;
        }
        /// The sheet closed by any route — the next open re-reads the source.
        public void Closed() { IsOpen = false; }

        /// Validate: stage → source (plus the sale filters in lot mode).
        public void Apply() {
            // Sale filters are written before ApplyFromSheet, and only in lot mode; outside lot
            // mode the staged SaleKind and HideNego are not applied.
            if (source.LotsOpen) source.SetSaleFilters(Stage.SaleKind, Stage.HideNego);
            source.ApplyFromSheet(Stage);
        }
        /// Reset: the source clears and the stage re-reads it.
        public void Reset() {
            source.ResetAll();
            Stage = source.Read();
            Raise();
        }

        /// Normalize for display: a loading placeholder until the format names arrive, the Format index and the
        /// Edition position checked against the available options, the SaleKind index clamped in lot mode.
        public void Normalize() {
            var names = source.FormatNames() ?? new List<string>();
            // An empty or null name list means the formats have not arrived yet; the single
            // placeholder entry keeps the select openable.
            FormatsLoading = names.Count == 0;
            if (FormatsLoading) names = new List<string> { LoadingKey };
            // The callback only touches the stage while the sheet is open, so a late load cannot
            // overwrite a stage that the next Open will re-read anyway.
            if (FormatsLoading) source.EnsureFormatsLoaded(() => { if (IsOpen) { Stage.Format = source.FormatIndex; Raise(); } });
            FormatNames = names;
            // An out-of-range Format falls back to 0, which is the placeholder while loading.
            if (Stage.Format < 0 || Stage.Format >= names.Count) Stage.Format = 0;
            EditionIndexes = source.AvailableEditionIndexes();
            Editions = source.EditionOptions();
            EditionPos = EditionIndexes.IndexOf(Stage.Edition);
            // An edition missing from the options snaps to the first option, or to 0 when there
            // are none.
            if (EditionPos < 0) { EditionPos = 0; Stage.Edition = EditionIndexes.Count > 0 ? EditionIndexes[0] : 0; }
            if (source.LotsOpen && (Stage.SaleKind < 0 || Stage.SaleKind >= SaleKindKeys.Length)) Stage.SaleKind = 0;
        }

        /// Stage a range span.
        public void SetRange(MarketFilterRange r, int mn, int mx) {
            switch (r) {
                case MarketFilterRange.Stars: Stage.StarsMin = mn; Stage.StarsMax = mx; break;
                case MarketFilterRange.Power: Stage.PowerMin = mn; Stage.PowerMax = mx; break;
                default: Stage.DamMin = mn; Stage.DamMax = mx; break;
            }
        }
        /// Whether a rarity toggle is staged on.
        public bool RarityOn(MarketRarity r) {
            switch (r) {
                case MarketRarity.Common: return Stage.Com;
                case MarketRarity.Uncommon: return Stage.Unc;
                case MarketRarity.Rare: return Stage.Rar;
                case MarketRarity.Legendary: return Stage.Leg;
                default: return Stage.Col;
            }
        }
        public void ToggleRarity(MarketRarity r) {
            switch (r) {
                case MarketRarity.Common: Stage.Com = !Stage.Com; break;
                case MarketRarity.Uncommon: Stage.Unc = !Stage.Unc; break;
                case MarketRarity.Rare: Stage.Rar = !Stage.Rar; break;
                case MarketRarity.Legendary: Stage.Leg = !Stage.Leg; break;
                default: Stage.Col = !Stage.Col; break;
            }
            Raise();
        }
        public void ToggleHideNegotiable() { Stage.HideNego = !Stage.HideNego; Raise(); }
        /// Stage a typed price bound (a negative value counts as 0).
        public void SetMinPrice(long v) { Stage.MinC = v < 0 ? 0 : v; }
        public void SetMaxPrice(long v) { Stage.MaxC = v < 0 ? 0 : v; }

        /// One step of a select row: the lists wrap, Direction flips.
        public void Step(MarketFilterSel sel, int delta) {
            switch (sel) {
                case MarketFilterSel.Format: Stage.Format = Wrap(Stage.Format + delta, FormatNames.Count); break;
                // EditionIndexes must not be empty here: Wrap returns 0 and indexing an empty list
                // throws.
                case MarketFilterSel.Edition: Stage.Edition = EditionIndexes[Wrap(EditionPos + delta, EditionIndexes.Count)]; break;
                case MarketFilterSel.Sort: Stage.Sort = Wrap(Stage.Sort + delta, SortKeys.Length); break;
                // Direction has only two options, so any delta, including 0, flips it.
                case MarketFilterSel.Direction: Stage.Desc = !Stage.Desc; break;
                case MarketFilterSel.Owned: Stage.Owned = Wrap(Stage.Owned + delta, OwnedKeys.Length); break;
                case MarketFilterSel.SaleKind: Stage.SaleKind = Wrap(Stage.SaleKind + delta, SaleKindKeys.Length); break;
            }
            Raise();
        }

        /// Open the option list of a select row, the current choice checked.
        public void Choose(MarketFilterSel sel) {
            switch (sel) {
                // For Format, the loading flag is passed where the fixed lists pass true.
                case MarketFilterSel.Format: host.Choose(sel, T._TAG("Format"), FormatNames, FormatsLoading, Stage.Format); break;
                case MarketFilterSel.Edition: host.Choose(sel, T._TAG("Edition"), Editions, false, EditionPos); break;
                case MarketFilterSel.Sort: host.Choose(sel, T._TAG("Sort"), new List<string>(SortKeys), true, Stage.Sort); break;
                case MarketFilterSel.Direction: host.Choose(sel, T._TAG("Direction"), new List<string>(DirectionKeys), true, Stage.Desc ? 1 : 0); break;
                case MarketFilterSel.Owned: host.Choose(sel, T._TAG("Characters"), new List<string>(OwnedKeys), true, Stage.Owned); break;
                case MarketFilterSel.SaleKind: host.Choose(sel, T._TAG("Sale type"), new List<string>(SaleKindKeys), true, Stage.SaleKind); break;
            }
        }
        /// A list's pick: stage the choice.
        public void Picked(MarketFilterSel sel, int i) {
            switch (sel) {
                case MarketFilterSel.Format: Stage.Format = i; break;
                // i is a position in the option list, mapped back to the source's edition index;
                // it must be within EditionIndexes.
                case MarketFilterSel.Edition: Stage.Edition = EditionIndexes[i]; break;
                case MarketFilterSel.Sort: Stage.Sort = i; break;
                case MarketFilterSel.Direction: Stage.Desc = i == 1; break;
                case MarketFilterSel.Owned: Stage.Owned = i; break;
                case MarketFilterSel.SaleKind: Stage.SaleKind = i; break;
            }
            Raise();
        }

        /// Compact state for the harness assertions.
        public string Snapshot() {
            var s = Stage;
            var b = new StringBuilder();
            b.Append("open=").Append(IsOpen);
            b.Append(";stars=").Append(s.StarsMin).Append('-').Append(s.StarsMax);
            b.Append(";power=").Append(s.PowerMin).Append('-').Append(s.PowerMax);
            b.Append(";dam=").Append(s.DamMin).Append('-').Append(s.DamMax);
            b.Append(";rar=").Append(s.Com ? 'C' : '-').Append(s.Unc ? 'U' : '-').Append(s.Rar ? 'R' : '-').Append(s.Leg ? 'L' : '-').Append(s.Col ? 'K' : '-');
            b.Append(";format=").Append(s.Format).Append(";edition=").Append(s.Edition).Append(";sort=").Append(s.Sort).Append(s.Desc ? "d" : "a");
            b.Append(";owned=").Append(s.Owned).Append(";price=").Append(s.MinC).Append('-').Append(s.MaxC);
            b.Append(";sale=").Append(s.SaleKind).Append(s.HideNego ? "h" : "");
            return b.ToString();
        }

        public void Dispose() { Changed = null; }
    }
}
