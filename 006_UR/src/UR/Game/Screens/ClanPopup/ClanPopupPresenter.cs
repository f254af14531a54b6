using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.ClanPopup
{
    /// <summary>One faction section of the list, in the faction order.</summary>
    public sealed class FactionGroup
    {
        /// <summary>
        /// A faction section is built only for a faction that has at least one clan.
        /// </summary>
        public RiftConfig.FACTION Faction;
        /// <summary>The clans of that faction, ordered by Name.</summary>
        public List<Clan> Members;

        /// <summary>The faction's Rift totals — null until the Rift infos hold a
        /// row for it.</summary>
        public RiftFaction? Rift;
    }

    /// <summary>
    /// The factions + clans popup as a pure presenter: the
    /// clan paging, the ordering, the faction separators and the per-clan
    /// character counts.
    /// </summary>
    public sealed class ClanPopupPresenter : IDisposable
    {
        public event Action<ClanPopupChange> Changed;
        /// <summary>The sheet should open (ShowClan / ShowFactionsPage).</summary>
        public event Action Opened;

        /// <summary>The full faction order: Iron Day, Justice Alliance,
        /// Transmission, Uralian Pharmaceuticals, Wyrmkin Dynasty, The Divine,
        /// Wailorcs, The Outlaws, Unfactioned.</summary>
        public static readonly RiftConfig.FACTION[] FactionOrder = new[]
        {
            RiftConfig.FACTION.IronDay,
            RiftConfig.FACTION.JusticeAlliance,
            RiftConfig.FACTION.Transmission,
            RiftConfig.FACTION.Uralian,
            RiftConfig.FACTION.Wyrmkin,
            RiftConfig.FACTION.TheDivine,
            RiftConfig.FACTION.Wailorcs,
            RiftConfig.FACTION.TheOutlaws,
            RiftConfig.FACTION.None,
        };

        // --- paging state ---

        /// <summary>The shown page.</summary>
        public ClanPage Page { get; private set; }
        /// <summary>The current index into the ordered list (valid while Page == Clan).</summary>
        public int Index { get; private set; }
        /// <summary>The shown clan.</summary>
        public Clan? Current => Page == ClanPage.Clan && Index >= 0 && Index < ordered.Count
                                ? ordered[Index] : null;

        private readonly IClanPopupData data;
        /// <summary>Whether the Rift infos have been asked for (only once).</summary>
        private bool riftAsked;

        private List<Clan> ordered = new List<Clan>();

        public ClanPopupPresenter(IClanPopupData data)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
        }

        // --- ordering ---

        /// <summary>
        /// Clans by their faction's position in the faction order, then by Name.
        /// An unknown faction falls to the end.
        /// </summary>
        public List<Clan> Order()
        {
            return data.Clans
                       .Where(x => x.ID != 0)
                       .OrderBy(x =>
                                {
                                    // FactionID is cast to the enum; a value not in FactionOrder
                                    // ranks after None, at index 9.
                                    var i = Array.IndexOf(FactionOrder, (RiftConfig.FACTION)x.FactionID);
                                    // Factions out of the order sort last; e.g. with nine entries
                                    // an unknown faction gets key 9.
                                    return i < 0 ? FactionOrder.Length : i;
                                })
                       .ThenBy(x => x.Name)
                       .ToList();
        }

        // --- clan pages ---

        /// <summary>Build the order, set the index and show the clan page.</summary>
        public void OpenClan(Clan c)
        {
            ordered = Order();
            // A clan missing from the order falls back to index 0 instead of -1.
            Index = Math.Max(0, ordered.FindIndex(x => x.ID == c.ID));
            Page = ClanPage.Clan;
            Raise(ClanPopupChange.Page);
        }

        /// <summary>Open the popup on a clan and log the screen view.</summary>
        public void ShowClan(Clan c)
        {
            // A null clan neither opens nor logs.
            if (c == null) return;
            OpenClan(c);
            Opened?.Invoke();
            data.ScreenView(c.ID.ToString());
        }

        /// <summary>Open the popup on the factions page and log the screen view.</summary>
        public void ShowFactionsPage()
        {
            ShowFactions();
            Opened?.Invoke();
            data.ScreenView("factions");
        }

        // --- page navigation ---

        /// <summary>The clan before the shown one (the swipe/arrow preview target).</summary>
        public Clan? PrevClan => Page == ClanPage.Clan && Index > 0 && Index - 1 < ordered.Count
                                 ? ordered[Index - 1] : null;

        /// <summary>The clan after the shown one.</summary>
        public Clan? NextClan => Page == ClanPage.Clan && Index >= 0
                                 && Index + 1 < ordered.Count ? ordered[Index + 1] : null;

        /// <summary>The swipe's commit and the left-pane arrow.</summary>
        public void Prev()
        {
            if (Page != ClanPage.Clan || Index <= 0) return;
            Index--;
            Raise(ClanPopupChange.Page);
        }

        /// <summary>The swipe's commit and the right-pane arrow.</summary>
        public void Next()
        {
            // An empty order gives a bound of -1, so Next does nothing.
            if (Page != ClanPage.Clan || Index >= ordered.Count - 1) return;
            Index++;
            Raise(ClanPopupChange.Page);
        }

        // --- the factions page ---

        /// <summary>
        /// Show the factions page. Without faction totals the Rift infos are
        /// asked for once; when they arrive while the page is still shown, it
        /// renders again.
        /// </summary>
        public void ShowFactions()
        {
            Page = ClanPage.Factions;
            var factions = data.Factions;
            // With no totals the infos are asked for once per presenter; later empty results are
            // not retried.
            if (factions == null || factions.Count == 0)
            {
                if (data.RiftAvailable && !riftAsked)
                {
                    riftAsked = true;
                    data.LoadRiftInfos(() => {
                        // The late render happens only if the factions page is still up; a clan
                        // page opened meanwhile is left alone.
                        if (Page == ClanPage.Factions) Raise(ClanPopupChange.Page);
                    });
                }
            }
            // The page renders now as well, before any totals arrive.
            Raise(ClanPopupChange.Page);
        }

        /// <summary>
        /// The clans in the faction order, ordered by Name within a faction;
        /// empty factions are skipped (no separator).
        /// </summary>
        public List<FactionGroup> FactionGroups()
        {
            var factions = data.Factions;
            var clans = data.Clans.Where(x => x.ID != 0).ToList();

            var groups = new List<FactionGroup>();
            foreach (var fac in FactionOrder)
            {
                var members = clans.Where(c => c.FactionID == (int)fac)
                                      .OrderBy(c => c.Name)
                                      .ToList();
                if (members.Count == 0) continue;

                groups.Add(new FactionGroup {
                    Faction = fac,
                    Members = members,
                    Rift    = factions?.Find(f => f.ID == (int)fac),
                });
            }
            return groups;
        }

        // --- the per-clan counts ---

        /// <summary>
        /// The counts of one clan.
        /// </summary>
        public ClanProgress Progress(Clan c) => data.Progress(c);

        /// <summary>Whether the clan is complete:
        /// `CharsTotal > 0 && Chars >= CharsTotal`.</summary>
        public static bool Complete(ClanProgress p) => p.CharsTotal > 0 && p.Chars >= p.CharsTotal;

        /// <summary>
        /// The difficulty level of a difficulty string, matched lowercase:
        /// 0 for null/empty, 1 for "easy…", 3 for "diff…"/"hard…", else 2.
        /// </summary>
        public static int DifficultyLevel(string difficulty)
        {
            // Null is read as empty, giving level 0.
            var d = difficulty != null ? difficulty.ToLowerInvariant() : "";
            if (d.Length == 0) return 0;
            if (d.StartsWith("easy")) return 1;
            // Any text not matching easy, diff or hard is Normal; e.g. "medium" gives 2.
            if (d.StartsWith("diff") || d.StartsWith("hard")) return 3;
            return 2;
        }

        /// <summary>The locale key of a difficulty level (empty for 0).</summary>
        public static string DifficultyKey(int level) => level switch {
            1 => T._TAG("Easy"),
            2 => T._TAG("Normal"),
            3 => T._TAG("Difficult"),
            _ => "",
        };

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("page=").Append(Page).Append(";index=").Append(Index);
            sb.Append(";clan=").Append(Current != null ? Current.ID.ToString() : "-");
            sb.Append(";order=").Append(string.Join(",", ordered.Select(c => c.ID)));
            sb.Append(";riftAsked=").Append(riftAsked);
            return sb.ToString();
        }

        private void Raise(ClanPopupChange c) => Changed?.Invoke(c);

        public void Dispose()
        {
            Changed = null;
            Opened = null;
        }
    }
}
