using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace UR.Game.Screens.ClintCityPassSheet
{
    /// <summary>The Pass screen list/full as a pure presenter: the
    /// tutorial walk, the category tabs, the task rows, the subtitle and the
    /// dialog/highlight routing.</summary>
    public sealed class ClintCityPassSheetPresenter : IDisposable
    {
        public event Action<ClintCityPassSheetChange> Changed;

        // The four tabs, in order.
        public static readonly PassTask.CATEGORY[] Tabs =
        {
            PassTask.CATEGORY.GAMEPLAY, PassTask.CATEGORY.DECK,
            PassTask.CATEGORY.ACCOUNT, PassTask.CATEGORY.NEWS
        };

        // The locale keys of the tab labels, in the same order.
        public static readonly string[] TabKeys = { "Gameplay", "Deck", "Account", "News" };

        private readonly IClintCityPassSheetHost host;

        // The category the rows show.
        public PassTask.CATEGORY Category { get; private set; } = PassTask.CATEGORY.GAMEPLAY;

        public ClintCityPassSheetPresenter (IClintCityPassSheetHost host)
        {
            this.host = host ?? throw new ArgumentNullException (nameof (host));
        }

        /// <summary>The "name   ·   ID : n" literal; null when no name is set.</summary>
        public string SubtitleLiteral =>
            host.PlayerName == null ? null : host.PlayerName + "   ·   ID : " + host.PlayerId;

        // --- lifecycle ---

        /// <summary>Open the list.</summary>
        public void ShowList()
        {
            if (!host.Available)
                return;
            Raise (ClintCityPassSheetChange.Opened | ClintCityPassSheetChange.Subtitle);
            host.ScreenView ("list");
            // CurrentTask is read when Preload completes, not now, so the tab follows the freshly
            // loaded task; with no current task it falls back to GAMEPLAY.
            host.Preload (() => Render (host.CurrentTask != null ? host.CurrentTask.Category : PassTask.CATEGORY.GAMEPLAY));
        }

        /// <summary>Open the full screen, play/show the
        /// next unseen done task dialog (or just render the tab).</summary>
        public void Show()
        {
            if (!host.Available)
                return;
            host.UnlockTouchMetro();
            Raise (ClintCityPassSheetChange.Opened | ClintCityPassSheetChange.Subtitle);
            host.ScreenView ("full");
            host.Preload (() => {
                // The current task is captured before CheckFinishTutorial runs, so the tab and
                // clan choice below use the task as it was when the load finished.
                var cur = host.CurrentTask;
                host.CheckFinishTutorial();
                bool any = false;
                // Only the first done-but-unseen task is handled per open; the break leaves any
                // later ones for the next Show.
                foreach (var pT in host.Tasks)
                    {
                        if (pT.IsDone && !pT.IsSeen)
                        {
                            any = true;
                            host.FeatureUnlocked(pT.ID);
                            // IsSeen flips only in the MarkViewed callback, so until it answers
                            // the task still counts as unseen and would be picked again.
                            host.MarkViewed(pT.ID, () => {
                                pT.IsSeen = true;
                                host.ClearNotification();
                                Render (cur != null ? cur.Category : pT.Category);
                            });
                            // A current clan task opens its clan instead of the dialog of the
                            // unseen task that was found.
                            if (cur != null && cur.IDClan > 0)
                                host.ShowClan(cur.IDClan);
                            else
                                host.ShowKateTaskDialog(pT.ID, true, false, host.HighlightAfterDialog(pT.ID), pT.Category);
                            host.GoHomeIfVisible();
                            break;
                        }
                    }
                // Without an unseen done task nothing else renders the rows, so this is the only
                // Render on that path.
                if (!any)
                    Render (cur != null ? cur.Category : PassTask.CATEGORY.GAMEPLAY);
            });
        }

        // --- tabs & rows ---

        /// <summary>Select the category and re-render.</summary>
        public void Render(PassTask.CATEGORY category)
        {
            // Category is set before the event so listeners calling Rows read the new tab.
            Category = category;
            Raise (ClintCityPassSheetChange.Tasks);
        }

        /// <summary>done/total for a tab.</summary>
        public int Done(PassTask.CATEGORY category) => host.Count(category, true);
        public int Total(PassTask.CATEGORY category) => host.Count(category, false);

        /// <summary>The rows of the shown category: each task and whether it is the
        /// active one (CurrentTask.Category == task.Category && !Done).</summary>
        public List<(PassTask Task, bool Active)> Rows()
        {
            var rows = new List<(PassTask, bool)>();
            var cur = host.CurrentTask;
            foreach (var t in host.Tasks)
                if (t.Category == Category)
                    rows.Add((t, !t.IsDone && cur != null && t.Category == cur.Category));
            return rows;
        }

        /// <summary>Tapping a row: a clan task opens its clan; an unseen or done
        /// task is marked viewed and plays its kate dialog; otherwise the deck task
        /// closes the sheet and highlights the collection first, any other task
        /// plays its dialog without a highlight.</summary>
        public void Tap(PassTask passTask)
        {
            host.TapTask(passTask.ID);
            // Clan tasks only open the clan; they are never marked viewed here.
            if (passTask.IDClan > 0)
            {
                host.ShowClan(passTask.IDClan);
                return;
            }
            var id = passTask.ID;
            if (!passTask.IsSeen || passTask.IsDone)
            {
                // The flag is read before MarkViewed, whose callback sets IsSeen, so only a first
                // view gets the follow-up highlight and a re-tap of a done task gets none.
                var markSeen = !passTask.IsSeen;
                host.MarkViewed(passTask.ID, () => {
                    passTask.IsSeen = true;
                    host.ClearNotification();
                    Render (Category);
                });
                host.ShowKateTaskDialog(id, passTask.IsDone, true,
                                        markSeen ? host.HighlightAfterDialog(id) : host.HighlightNone,
                                        passTask.Category);
                return;
            }
            if (passTask.ID == host.DeckTaskId)
            {
                // The sheet closes before the dialog so the collection highlight is not covered by
                // it.
                Raise (ClintCityPassSheetChange.Close);
                host.ShowKateTaskDialog(id, false, true, host.HighlightCollectionFirst, PassTask.CATEGORY.NONE);
            }
            else
            {
                host.ShowKateTaskDialog(id, false, true, host.HighlightNone, PassTask.CATEGORY.NONE);
            }
        }

        /// <summary>A deterministic text summary for the flow artifact.</summary>
        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append ("category=").Append (Category).Append (";rows=");
            foreach (var row in Rows())
                sb.Append (row.Task.ID).Append (row.Active ? "*" : "")
                  .Append (row.Task.IsDone ? "d" : "").Append (',');
            return sb.ToString();
        }

        private void Raise(ClintCityPassSheetChange c) => Changed?.Invoke (c);

        public void Dispose() => Changed = null;
    }
}
