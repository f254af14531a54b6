using System.Collections.Generic;

namespace UR.Game.Screens.MarketFilters
{
    // ---- Data-access interface ----
    public interface IMarketFiltersSource
    {
        /// <summary>
        /// Check this before Read, since Read reports the stage only when it exists.
        /// </summary>
        bool Available { get; }                        // the stage exists
        MarketFiltersStage Read();                     // the current selection, for the UI
        void ApplyFromSheet(MarketFiltersStage s);     // re-read the stage (after a pick)
        /// <summary>
        /// The sale kind and the negotiable toggle are set together in one call, not field by
        /// field.
        /// </summary>
        void SetSaleFilters(int kind, bool hideNegotiable);
        void ResetAll();                               // back to the defaults
        // One control per field: the lots state, the cross edition, and the deck format.
        bool LotsOpen { get; }
        /// <summary>
        /// These indexes point into the list that EditionOptions returns.
        /// </summary>
        List<int> AvailableEditionIndexes();
        List<string> EditionOptions();
        /// <summary>
        /// Callers must handle null and call EnsureFormatsLoaded, then read this again in its
        /// callback.
        /// </summary>
        List<string> FormatNames();                    // null until the formats are loaded
        /// <summary>
        /// This is a position in the FormatNames list, so it only means something once that list is
        /// loaded.
        /// </summary>
        int FormatIndex { get; }
        void EnsureFormatsLoaded(System.Action onLoaded);
    }

    /// <summary>
    /// The host only opens the chooser; the pick comes back to the view-model through its own apply
    /// path.
    /// </summary>
    public interface IMarketFiltersHost
    {
        // Open the chooser over the filters — the singular value sets for the enums,
        // localizable names for the refs.
        void Choose(MarketFilterSel sel, string titleKey, List<string> options,
            bool optionsAreKeys, int current);
    }

    /// <summary>
    /// The order of the declarations sets the underlying ints, so reordering them changes any
    /// stored or compared values.
    /// </summary>
    public enum MarketRarity { Common, Uncommon, Rare, Legendary, Collector }
    /// <summary>
    /// There are no [Flags] here, but Body = 1 still leaves room for more bits to be added.
    /// </summary>
    public enum MarketFiltersChange { None = 0, Body = 1 << 0 }
    // The popup asks for a choice by the field, so the host never keeps a guard chain.
    public enum MarketFilterSel { Format, Edition, Sort, Direction, Owned, SaleKind }
    // Which numeric range the externalized zero-step is resolving.
    public enum MarketFilterRange { Stars, Power, Damages }
}
