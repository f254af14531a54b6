/*
 * Runs a filter sheet over a staged copy of filter values. Open and Reset read that copy from the
 * source. Normalize, which the caller runs separately, clamps its indexes and fills the format and
 * edition lists that Step, Choose and Picked read. Step, Picked, ToggleRarity and SetRange then
 * edit the copy in place, and Apply writes it back. Every redraw goes out through the Changed
 * event.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.CollectionFilters
{
    /// <summary>
    /// Drives the collection filter sheet. It edits a copy read from the source and writes it back
    /// on Apply.
    /// </summary>
    public sealed class CollectionFiltersPresenter : IDisposable
    {
        /// <summary>
        /// Stage.Sort indexes this array. Step wraps it over these seven entries, and Choose sends
        /// a copy to the host.
        /// </summary>
        public static readonly string[] SortKeys =
        {
            T._TAG("Clan"), T._TAG("Name"), T._TAG("Rarity"), T._TAG("Power"), T._TAG("Damages"),
            T._TAG("Nb. Owned"), T._TAG("Release date")
        };

        /// <summary>
        /// Index 1 means descending. Choose passes Desc as 1 or 0, and Picked sets Desc only when i
        /// is 1.
        /// </summary>
        public static readonly string[] DirectionKeys = { T._TAG("Ascending"), T._TAG("Descending") };

        /// <summary>
        /// Stage.Owned indexes this array. Normalize tests against its length of six, and Step
        /// wraps within it.
        /// </summary>
        public static readonly string[] OwnedKeys =
        {
            T._TAG("All"), T._TAG("Owned"), T._TAG("Missing"), T._TAG("Duplicates"), T._TAG("Full set"),
            T._TAG("Missing evolutions")
        };

        /// <summary>
        /// Stage.Evo indexes these three entries, and Step wraps within them.
        /// </summary>
        public static readonly string[] EvolutionKeys =
        {
            T._TAG("All evolutions"), T._TAG("Best evolution only"), T._TAG("To evolve only")
        };

        /// <summary>
        /// Stage.Boost indexes these three entries, and Step wraps within them.
        /// </summary>
        public static readonly string[] BoostKeys =
        {
            T._TAG("With and without boost"), T._TAG("With boost only"), T._TAG("Without boost only")
        };

        /// <summary>
        /// While FormatsLoading is true, this is the only entry in FormatNames.
        /// </summary>
        public static readonly string LoadingKey = T._TAG("Loading...");

        private readonly ICollectionFiltersSource source;
        private readonly ICollectionFiltersHost host;

        /// <summary>
        /// Open and Reset replace this instance, and the edit methods change it in place. A
        /// reference taken before Open stops tracking the sheet once Open runs.
        /// </summary>
        public CollectionFiltersStage Stage { get; private set; } = new CollectionFiltersStage();

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Choose hands this flag to the host along with the format list.
        /// </summary>
        public bool FormatsLoading { get; private set; }

        public List<string> FormatNames { get; private set; } = new List<string>();

        /// <summary>
        /// Maps a list position to an edition value. Editions holds the matching labels from the
        /// source.
        /// </summary>
        public List<int> EditionIndexes { get; private set; } = new List<int>();

        public List<string> Editions { get; private set; } = new List<string>();

        /// <summary>
        /// Only Normalize sets this. Step and Picked change Stage.Edition but leave this position
        /// as it is.
        /// </summary>
        public int EditionPos { get; private set; }

        /// <summary>
        /// This class only ever raises the event with CollectionFiltersChange.Body.
        /// </summary>
        public event Action<CollectionFiltersChange> Changed;

        public CollectionFiltersPresenter(ICollectionFiltersSource source, ICollectionFiltersHost host)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public bool SourceAvailable => source.Available;

        /// <summary>
        /// A true modulo, so negative steps wrap: Wrap(-1, 7) = 6. A count of zero gives 0.
        /// </summary>
        public static int Wrap(int i, int count) => count > 0 ? ((i % count) + count) % count : 0;

        private void Raise() => Changed?.Invoke(CollectionFiltersChange.Body);

        /// <summary>
        /// When the source is unavailable, Open returns false and leaves Stage as it was. Otherwise
        /// a fresh read replaces Stage, and any edits not yet applied are dropped.
        /// </summary>
        public bool Open()
        {
            if (!source.Available)
            {
                return false;
            }
            Stage = source.Read();
            IsOpen = true;
            Raise();
            return true;
        }

        /// <summary>
        /// Closing only clears IsOpen and does not apply anything, so edits are kept only if Apply
        /// was called.
        /// </summary>
        public void Closed()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Apply swallows exceptions and logs them, so closing the sheet never throws.
        /// </summary>
        public void Apply()
        {
            try
            {
                // If the source is no longer available, the staged edits are dropped without a log
                // entry.
                if (source.Available)
                {
                    source.ApplyFromSheet(Stage);
                }
            }
            catch (Exception ex)
            {
                host.LogException(ex);
            }
        }

        /// <summary>
        /// The source resets its own values first, and the reread then picks them up. Unlike Open,
        /// Reset does not check Available.
        /// </summary>
        public void Reset()
        {
            source.ResetForSheet();
            Stage = source.Read();
            Raise();
        }

        /// <summary>
        /// Normalize raises no Changed event. Only the loading callback below redraws.
        /// </summary>
        public void Normalize()
        {
            List<string> formats = source.FormatNames();
            // The list is copied so that adding LoadingKey never touches the list the source
            // returned.
            List<string> list = formats != null ? new List<string>(formats) : new List<string>();
            // With no formats, a single Loading entry fills the list. A refresh is requested only
            // when the source returned an empty list, not null.
            FormatsLoading = list.Count == 0;
            if (FormatsLoading)
            {
                list.Add(LoadingKey);
                if (formats != null)
                {
                    source.EnsureFormatsLoaded(() =>
                    {
                        // The callback can arrive after the sheet has closed, so it only redraws
                        // while the sheet is open.
                        if (IsOpen)
                        {
                            Raise();
                        }
                    });
                }
            }
            FormatNames = list;
            // The unsigned cast catches both negative values and values past the end in one test.
            if ((uint)Stage.Format >= (uint)list.Count)
            {
                Stage.Format = 0;
            }
            EditionIndexes = source.AvailableEditionIndexes();
            Editions = source.EditionOptions();
            // IndexOf gives -1 when Stage.Edition is not in the available list.
            EditionPos = EditionIndexes.IndexOf(Stage.Edition);
            // An edition that is not available resets to the first position and edition 0.
            if (EditionPos < 0)
            {
                EditionPos = 0;
                Stage.Edition = 0;
            }
            // This is the same unsigned test as for Format, so -1 and 6 both fall outside it.
            if ((uint)Stage.Owned >= OwnedKeys.Length)
            {
                // Out-of-range values fall back to "Owned" (index 1), not "All".
                Stage.Owned = 1;
            }
        }

        /// <summary>
        /// Values are stored as given, with no ordering or range check, and no Changed event is
        /// raised.
        /// </summary>
        public void SetRange(CollectionFilterRange r, int mn, int mx)
        {
            switch (r)
            {
                case CollectionFilterRange.Stars: Stage.StarsMin = mn; Stage.StarsMax = mx; break;
                case CollectionFilterRange.Power: Stage.PowerMin = mn; Stage.PowerMax = mx; break;
                // Any range other than stars or power is treated as damage.
                default:                          Stage.DamMin   = mn; Stage.DamMax   = mx; break;
            }
        }

        /// <summary>
        /// Any value other than the four named rarities reads the Col flag.
        /// </summary>
        public bool RarityOn(CollectionRarity r)
        {
            switch (r)
            {
                case CollectionRarity.Common: return Stage.Com;
                case CollectionRarity.Uncommon: return Stage.Unc;
                case CollectionRarity.Rare: return Stage.Rar;
                case CollectionRarity.Legendary: return Stage.Leg;
                default: return Stage.Col;
            }
        }

        /// <summary>
        /// Uses the same mapping as RarityOn, so the fallback case flips Col.
        /// </summary>
        public void ToggleRarity(CollectionRarity r)
        {
            switch (r)
            {
                case CollectionRarity.Common: Stage.Com = !Stage.Com; break;
                case CollectionRarity.Uncommon: Stage.Unc = !Stage.Unc; break;
                case CollectionRarity.Rare: Stage.Rar = !Stage.Rar; break;
                case CollectionRarity.Legendary: Stage.Leg = !Stage.Leg; break;
                default: Stage.Col = !Stage.Col; break;
            }
            Raise();
        }

        /// <summary>
        /// Each case wraps within its own list. For example, Sort 6 with delta +1 becomes Wrap(7,
        /// 7) = 0, and Sort 0 with delta -1 becomes 6.
        /// </summary>
        public void Step(CollectionFilterSel sel, int delta)
        {
            switch (sel)
            {
                // While formats are loading, FormatNames holds one entry, so any delta gives 0.
                case CollectionFilterSel.Format:    Stage.Format = Wrap(Stage.Format + delta, FormatNames.Count); break;
                // EditionIndexes must be non-empty. Wrap returns 0, and indexing an empty list
                // throws.
                case CollectionFilterSel.Edition:   Stage.Edition = EditionIndexes[Wrap(EditionPos + delta, EditionIndexes.Count)]; break;
                case CollectionFilterSel.Sort:      Stage.Sort = Wrap(Stage.Sort + delta, SortKeys.Length); break;
                // Direction only has two values, so it toggles whatever the sign of delta.
                case CollectionFilterSel.Direction: Stage.Desc = !Stage.Desc; break;
                case CollectionFilterSel.Owned:     Stage.Owned = Wrap(Stage.Owned + delta, OwnedKeys.Length); break;
                case CollectionFilterSel.Evolution: Stage.Evo = Wrap(Stage.Evo + delta, EvolutionKeys.Length); break;
                case CollectionFilterSel.Boost:     Stage.Boost = Wrap(Stage.Boost + delta, BoostKeys.Length); break;
            }
            Raise();
        }

        /// <summary>
        /// Choose changes no state. It sends the host a title, the option list, a flag and the
        /// current index.
        /// </summary>
        public void Choose(CollectionFilterSel sel)
        {
            switch (sel)
            {
                case CollectionFilterSel.Format:
                    host.Choose(sel, T._TAG("Format"), FormatNames, FormatsLoading, Stage.Format);
                    break;
                case CollectionFilterSel.Edition:
                    // Passes the position in the list, not the edition value. Picked maps it back
                    // through EditionIndexes.
                    host.Choose(sel, T._TAG("Edition"), Editions, false, EditionPos);
                    break;
                case CollectionFilterSel.Sort:
                    // Each static key array is copied into a new list, so the host never gets the
                    // shared array itself.
                    host.Choose(sel, T._TAG("Sort"), new List<string>(SortKeys), true, Stage.Sort);
                    break;
                case CollectionFilterSel.Direction:
                    host.Choose(sel, T._TAG("Direction"), new List<string>(DirectionKeys), true, Stage.Desc ? 1 : 0);
                    break;
                case CollectionFilterSel.Owned:
                    host.Choose(sel, T._TAG("Characters"), new List<string>(OwnedKeys), true, Stage.Owned);
                    break;
                case CollectionFilterSel.Evolution:
                    host.Choose(sel, T._TAG("Evolution"), new List<string>(EvolutionKeys), true, Stage.Evo);
                    break;
                case CollectionFilterSel.Boost:
                    host.Choose(sel, T._TAG("Boost"), new List<string>(BoostKeys), true, Stage.Boost);
                    break;
            }
        }

        /// <summary>
        /// Only the Edition case can throw on a bad i. The other cases store i unchecked, and
        /// Direction treats any value except 1 as ascending.
        /// </summary>
        public void Picked(CollectionFilterSel sel, int i)
        {
            switch (sel)
            {
                case CollectionFilterSel.Format:    Stage.Format = i; break;
                // i must be a valid position within EditionIndexes.
                case CollectionFilterSel.Edition:   Stage.Edition = EditionIndexes[i]; break;
                case CollectionFilterSel.Sort:      Stage.Sort = i; break;
                case CollectionFilterSel.Direction: Stage.Desc = i == 1; break;
                case CollectionFilterSel.Owned:     Stage.Owned = i; break;
                case CollectionFilterSel.Evolution: Stage.Evo = i; break;
                case CollectionFilterSel.Boost:     Stage.Boost = i; break;
            }
            Raise();
        }

        /// <summary>
        /// Builds one line of semicolon-separated key=value pairs. Rarity appears as five letters,
        /// with '-' for each flag that is off. The sort index is followed by 'd' or 'a', as in
        /// "sort=2d".
        /// </summary>
        public string Snapshot()
        {
            var s = Stage;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("open=").Append(IsOpen);
            sb.Append(";stars=").Append(s.StarsMin).Append('-').Append(s.StarsMax);
            sb.Append(";power=").Append(s.PowerMin).Append('-').Append(s.PowerMax);
            sb.Append(";dam=").Append(s.DamMin).Append('-').Append(s.DamMax);
            sb.Append(";rar=").Append(s.Com ? 'C' : '-').Append(s.Unc ? 'U' : '-').Append(s.Rar ? 'R' : '-')
                .Append(s.Leg ? 'L' : '-').Append(s.Col ? 'K' : '-');
            sb.Append(";format=").Append(s.Format).Append(";edition=").Append(s.Edition)
                .Append(";sort=").Append(s.Sort).Append(s.Desc ? "d" : "a");
            sb.Append(";owned=").Append(s.Owned).Append(";evo=").Append(s.Evo).Append(";boost=").Append(s.Boost);
            return sb.ToString();
        }

        /// <summary>
        /// Dropping every handler makes later Raise calls do nothing, including calls from a
        /// format-load callback that arrives late.
        /// </summary>
        public void Dispose()
        {
            Changed = null;
        }
    }
}
