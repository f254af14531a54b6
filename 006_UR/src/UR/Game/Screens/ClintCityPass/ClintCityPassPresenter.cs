using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.ClintCityPass
{
    /// <summary>
    /// Behavior decisions of the Pass (tutorial) screen, pluggable against
    /// IClintCityPassData: preload, open, the waiting call, the welcome walk,
    /// the task list, the counts, the feature checks and the highlights.
    /// Visual writes are events (ClintCityPassChange) applied by the sheet.
    /// </summary>
    public sealed class ClintCityPassPresenter : System.IDisposable
    {
        /// <summary>
        /// Feature values above this are groups rather than task IDs; 1000 itself is still read as
        /// a task ID.
        /// </summary>
        private const int FeatureGroupBase = 1000;

        private readonly IClintCityPassData data;
        private readonly IClintCityPassHost host;
        private readonly ClintCityPassCaps caps;
        private bool shouldShowNotification;
        private bool homePassFlowRunning;

        public PassTask CurrentTask { get; private set; }
        public PassTask.CATEGORY CategoryForTransition { get; set; }
        public bool HasStandbyCall { get; set; }
        /// <summary>The category written by ShowTasks.</summary>
        public PassTask.CATEGORY ShownCategory { get; private set; }

        public event System.Action<ClintCityPassChange> Changed;

        public ClintCityPassPresenter(
            IClintCityPassData data,
            IClintCityPassHost host,
            ClintCityPassCaps caps)
        {
            this.data = data ?? throw new System.ArgumentNullException(nameof(data));
            this.host = host ?? throw new System.ArgumentNullException(nameof(host));
            // A null caps falls back to the defaults, so NewcomersOnHome is then on.
            this.caps = caps ?? new ClintCityPassCaps();
        }

        /// <summary>
        /// Setting it refreshes the pass notification.
        /// </summary>
        public bool ShouldShowNotification
        {
            get => shouldShowNotification;
            set
            {
                shouldShowNotification = value;
                // The host is refreshed and the event raised on every set, even when the value is
                // unchanged.
                host.RefreshPassNotification();
                Raise(ClintCityPassChange.Notification);
            }
        }

        /// <summary>
        /// Load the task list, sync CurrentTask + the
        /// notification flags (+VisaMilestone per done task), render, done().
        /// </summary>
        public void Preload(System.Action done, System.Action failed = null)
        {
            data.Load(() => {
                // start from clean here
                ShouldShowNotification = false;
                CurrentTask = null;
                foreach (PassTask task in data.Tasks)
                    {
                        // CurrentTask becomes the first undone task in list order.
                        if (CurrentTask == null && !task.IsDone)
                        {
                            CurrentTask = task;
                        }

                        if (!task.IsSeen)
                        {
                            ShouldShowNotification = true;
                        }

                        if (task.IsDone)
                        {
                            // VisaMilestone is called for every done task on every load, not only
                            // for newly done ones.
                            data.VisaMilestone(task.ID);
                        }
                    }

                // With every task done the last task becomes current, so CurrentTask is null only
                // for an empty list; the FirstOrDefault fallback then also gives null.
                if (CurrentTask == null)
                {
                    CurrentTask = data.Tasks.LastOrDefault() ?? data.Tasks.FirstOrDefault();
                }

                Raise(ClintCityPassChange.Tasks);
                done?.Invoke();
            }, failed);
        }

        /// <summary>
        /// Preload, then show the first unseen done task (and go back home
        /// if the home view is up); without one, show the current category.
        /// </summary>
        public void Open()
        {
            Preload(() => {
                foreach (var task in data.Tasks)
                    {
                        if (task.IsDone && !task.IsSeen)
                        {
                            // The loop task is copied into a local for the closures that run after
                            // the callback.
                            var localTask = task;
                            var markSeen = new System.Action(() => {
                                data.MarkViewed(localTask.ID, () => {
                                    localTask.IsSeen = true;
                                    ShouldShowNotification = false;
                                    // Open dereferences CurrentTask, which is null when the list
                                    // is empty; this path is reached only when a task exists.
                                    ShowTasks(CurrentTask.Category);
                                });
                            });

                            // The clan branch marks the task seen at once, since no dialog decides
                            // it.
                            if (CurrentTask.IDClan > 0)
                            {
                                host.ShowClan(CurrentTask.IDClan);
                                markSeen();
                            }
                            else
                            {
                                // marked seen once the dialog is shown; otherwise
                                // the tasks view shows again
                                data.ShowKateTask(task.ID, HighlightAfterDialog(task.ID), task.Category,
                                                   shown => {
                                                       if (shown)
                                                           markSeen();
                                                       else
                                                           ShowTasks(CurrentTask.Category);
                                                   });
                            }

                            // Home is returned to after the dialog or clan is started, not after
                            // it closes.
                            if (host.HomeViewActive)
                            {
                                host.BackHome();
                            }

                            // Only the first unseen done task is handled per call.
                            return;
                        }
                    }

                ShowTasks(CurrentTask.Category);
            }, null); // the Preload failure is ignored here
        }

        /// <summary>
        /// Outside the home scene, park the call in HasStandbyCall. Otherwise
        /// preload; for the first done and unseen task, show its kate dialog and
        /// mark it viewed, then refresh Home locks if the home view is up.
        /// </summary>
        public void CheckAndShowCall()
        {
            if (!host.HomeSceneActive)
            {
                // Away from the home scene the call is parked; the flag is cleared once the call
                // runs here.
                HasStandbyCall = true;
                return;
            }

            HasStandbyCall = false;

            Preload(() => {
                foreach (var task in data.Tasks)
                    {
                        if (task.IsDone && !task.IsSeen)
                        {
                            var localTask = task;
                            var markSeen = new System.Action(() => {
                                data.MarkViewed(localTask.ID, () => {
                                    localTask.IsSeen = true;
                                    ShouldShowNotification = false;
                                });
                            });

                            if (CurrentTask.IDClan > 0)
                            {
                                host.ShowClan(CurrentTask.IDClan);
                                markSeen();
                            }
                            else
                            {
                                data.ShowKateTask(task.ID, HighlightAfterDialog(task.ID), task.Category,
                                                   shown => {
                                                       if (shown)
                                                           markSeen();
                                                   });
                            }

                            // Outside the home view the loop ends without refreshing locks; inside
                            // it the locks refresh after the first match.
                            if (!host.HomeViewActive)
                            {
                                break;
                            }

                            host.RefreshLockedContent();
                            return;
                        }
                    }
            }, null);
        }

        /// <summary>
        /// The welcome walk: while task 1 is unseen, play its dialog, mark it
        /// viewed and run again; then onDone. A call while the walk is running
        /// only calls onDone.
        /// </summary>
        public void RunHomePassFlow(bool first, System.Action onDone)
        {
            // A reentrant call while a load is pending returns at once via onDone; the running
            // walk calls its own onDone later.
            if (homePassFlowRunning)
            {
                onDone?.Invoke();
                return;
            }

            homePassFlowRunning = true;
            Preload(() => {
                // The flag is cleared before the walk recurses, or the recursive call would only
                // call onDone.
                homePassFlowRunning = false;
                // the welcome dialog fires once, while task 1 is unseen
                var door = data.Tasks.FirstOrDefault(pT => pT.ID == 1);
                if (door is { IsSeen: false })
                {
                    // Newcomers get the newcomers welcome highlight instead of task 1's normal
                    // one.
                    data.ShowKateTask(1, data.Newcomer ? PassHighlight.NewComersWelcome : HighlightAfterDialog(1),
                                       PassTask.CATEGORY.GAMEPLAY, null);
                    // The walk runs again only once MarkViewed answers; then task 1 reads seen and
                    // onDone runs.
                    data.MarkViewed(1, () => RunHomePassFlow(first, onDone));
                    return;
                }
                onDone?.Invoke();
            }, () => {
                // On a failed load the flag is cleared too, or later walks would be skipped for
                // good.
                homePassFlowRunning = false;
                onDone?.Invoke();
            });
        }

        /// <summary>
        /// Select the category of the task list.
        /// </summary>
        public void ShowTasks(PassTask.CATEGORY category)
        {
            ShownCategory = category;
            Raise(ClintCityPassChange.Category);
        }

        /// <summary>The tasks of a category.</summary>
        public IEnumerable<PassTask> TasksOf(PassTask.CATEGORY category)
            => data.Tasks.Where(t => t.Category == category);

        /// <summary>Whether the task is not done and in the current task's category.</summary>
        public bool IsTaskActive(PassTask task)
            => !task.IsDone && task.Category == CurrentTask.Category;

        public int CountForCategory(PassTask.CATEGORY category, bool finished)
            => data.CountForCategory(category, finished);

        /// <summary>
        /// From a finished category, play the matching category kate dialog
        /// (1, 2 or 3); other categories play none.
        /// </summary>
        public void Hide()
        {
            int kateCategory;
            // ACCOUNT and other categories have no category dialog and return before the
            // completeness check.
            switch (CategoryForTransition)
            {
                case PassTask.CATEGORY.GAMEPLAY:
                    kateCategory = 1;
                    break;
                case PassTask.CATEGORY.DECK:
                    kateCategory = 2;
                    break;
                case PassTask.CATEGORY.NEWS:
                    kateCategory = 3;
                    break;
                default:
                    return;
            }

            // The dialog plays only when every task of the transition category is done.
            if (!IsCategoryComplete(CategoryForTransition))
            {
                return;
            }

            data.ShowKateCategory(kateCategory);
        }

        /// <summary>
        /// Whether a task is done; above 1000 the value is a feature group:
        /// OverHere is unlocked once the gameplay category is complete, any other
        /// group is unlocked. An unloaded task reads as not done.
        /// </summary>
        public bool IsFeatureUnlocked(PassFeature taskID)
        {
            // Only OverHere among the groups is gated, on the gameplay category being complete.
            if ((int)taskID > FeatureGroupBase)
            {
                return taskID != PassFeature.OverHere
                       || IsCategoryComplete(PassTask.CATEGORY.GAMEPLAY);
            }

            var task = data.GetTask((int)taskID);
            // An ID with no loaded task reads as locked here but not as known locked below.
            return task != null && task.IsDone;
        }

        /// <summary>
        /// Whether a loaded task is not done yet; for a feature group, the
        /// negation of <see cref="IsFeatureUnlocked"/>.
        /// </summary>
        public bool IsFeatureKnownLocked(PassFeature taskID)
        {
            if ((int)taskID > FeatureGroupBase)
            {
                return !IsFeatureUnlocked(taskID);
            }

            var task = data.GetTask((int)taskID);
            // An unknown task is neither unlocked nor known locked, so callers can tell "not
            // loaded" from "locked".
            return task != null && !task.IsDone;
        }

        public int TasksCountForCategory(PassTask.CATEGORY category)
            => data.Tasks.Count(t => t.Category == category);

        public int CompletedTasksCountForCategory(PassTask.CATEGORY category)
            => data.Tasks.Count(t => t.Category == category && t.IsDone);

        /// <summary>Whether every task of the category is done.</summary>
        public bool IsCategoryComplete(PassTask.CATEGORY category)
        {
            foreach (var task in data.Tasks)
                {
                    if (task.Category == category && !task.IsDone)
                    {
                        return false;
                    }
                }

            // An empty category reads as complete, since no task fails the check.
            return true;
        }

        /// <summary>
        /// The highlight target as a stable registry key; null when the
        /// highlight has no target. Keys:
        /// - "hud": the top bar with name/level/grade/clintz
        /// - "dock-play"/"dock-collection"/"dock-shop"/"dock-missions"/
        ///   "dock-market": the bottom dock buttons
        /// - "topbar-chat"/"topbar-menu": the top bar buttons
        /// - "home-spot": the home screen's spot card
        /// - "home-newcomers": the home screen's newcomers section (null when
        ///   ClintCityPassCaps.NewcomersOnHome is off).
        /// </summary>
        public string HighlightTargetKey(PassHighlight highlight)
        {
            switch (highlight)
            {
                case PassHighlight.TopBar:
                case PassHighlight.ClntcPanel:
                case PassHighlight.ClintzPanel:
                case PassHighlight.GradePanel:
                case PassHighlight.NamePanel:
                    return "hud";
                case PassHighlight.ButtonTraining:
                case PassHighlight.ButtonFight:
                case PassHighlight.ButtonTournament:
                case PassHighlight.ButtonRealTimeBattle:
                case PassHighlight.ButtonStory:
                case PassHighlight.ButtonTemple:
                    return "dock-play";
                case PassHighlight.DockCharactersDock:
                case PassHighlight.DockCharactersTop:
                case PassHighlight.DockCharactersCollection:
                    return "dock-collection";
                case PassHighlight.DockMissionsDock:
                case PassHighlight.DockMissionsMenu:
                    return "dock-missions";
                case PassHighlight.DockStoreDock:
                case PassHighlight.DockStoreMenu:
                    return "dock-shop";
                case PassHighlight.RealMarket:
                    return "dock-market";
                case PassHighlight.TopBarChat:
                    return "topbar-chat";
                case PassHighlight.SpotCard:
                    return "home-spot";
                case PassHighlight.NewComersAccount:
                    // With the newcomers section off this highlight has no target and returns null
                    // like NONE.
                    return caps.NewcomersOnHome ? "home-newcomers" : null;
                case PassHighlight.ButtonClubs:
                case PassHighlight.ButtonClubsMenu:
                    return "topbar-menu";
                default:
                    return null;
            }
        }

        /// <summary>Whether the highlight's text is shown at the top: true for the
        /// play buttons, the dock entries, the market and the spot card.</summary>
        public static bool IsHighlightTextTop(PassHighlight highlight)
            => (highlight >= PassHighlight.ButtonTraining && highlight <= PassHighlight.RealMarket)
               || highlight == PassHighlight.SpotCard;

        /// <summary>
        /// The locale key of a highlight's text; null while the home screen is
        /// unavailable, empty for highlights without a text.
        /// </summary>
        public string HighlightTextKey(PassHighlight highlight)
        {
            // Null means "not now" while the home screen is unavailable, unlike the empty string
            // for highlights without text.
            if (!host.HomeAvailable)
                return null;

            switch (highlight)
            {
                case PassHighlight.TopBar:
                    return T._TAG("This is your HUD, you'll see the most important informations about your account here");
                case PassHighlight.NamePanel:
                    return T._TAG("Your level is displayed in your HUD. You can click on your avatar to access your profile.");
                case PassHighlight.GradePanel:
                    return T._TAG("Your Grade and XP storage are displayed in your HUD. Select one of these elements to get more information!");
                case PassHighlight.ClintzPanel:
                    return T._TAG("Your Clintz are displayed in your HUD. That's what you'll be buying and selling with!");
                case PassHighlight.NewComersAccount:
                    return T._TAG("New citizens arrive here. Give them a warm welcome!");
                case PassHighlight.ButtonTraining:
                    return T._TAG("Here you'll find the Dojo to learn how to fight, and more later!");
                case PassHighlight.ButtonFight:
                    return T._TAG("Training is this way!");
                case PassHighlight.ButtonStory:
                    return T._TAG("You know where to find the Dojo!");
                case PassHighlight.ButtonRealTimeBattle:
                    return T._TAG("Will you dare to enter The Rift?");
                case PassHighlight.ButtonTemple:
                    return T._TAG("Temple is here!");
                case PassHighlight.DockCharactersDock:
                    return T._TAG("Here you'll find all your characters (cards) and the deck builder. You can select a card to view its information and available actions.");
                case PassHighlight.DockCharactersCollection:
                    return T._TAG("In your Collection, select a character that doesn't have all its stars in yellow, and evolve it!");
                case PassHighlight.DockStoreDock:
                    return T._TAG("Packs are here!");
                case PassHighlight.DockStoreMenu:
                    return T._TAG("And there you go! Your access to the Shop is fully unlocked now!");
                case PassHighlight.DockMissionsMenu:
                    return T._TAG("Missions are this way!");
                case PassHighlight.DockMissionsDock:
                    return T._TAG("Missions and Seasons are in the same place! You know the drill!");
                case PassHighlight.RealMarket:
                    return T._TAG("To buy cards on the Market, it's right here! If you want to sell characters, you can do it from your Collection by selecting a character.");
                case PassHighlight.TopBarChat:
                    return T._TAG("Your inbox and notifications are in the same place!");
                case PassHighlight.SpotCard:
                    return T._TAG("The Spot is here!");
                case PassHighlight.ButtonClubs:
                case PassHighlight.ButtonClubsMenu:
                    return T._TAG("Clubs are here!");
                default:
                    return "";
            }
        }

        /// <summary>
        /// The highlight shown right after a task's dialog, walking the new
        /// player to a screen; NONE for tasks without one.
        /// </summary>
        public static PassHighlight HighlightAfterDialog(int taskID)
        {
            // Task IDs without a case, such as 7, give NONE.
            switch (taskID)
            {
                case 1:  return PassHighlight.TopBar;
                case 2:  return PassHighlight.DockCharactersDock;
                case 4:  return PassHighlight.NamePanel;
                case 5:  return PassHighlight.DockStoreDock;
                case 10: return PassHighlight.GradePanel;
                case 3:  return PassHighlight.ClintzPanel;
                case 8:  return PassHighlight.ButtonStory;
                case 6:  return PassHighlight.DockMissionsMenu;
                case 9:  return PassHighlight.RealMarket;
                case 11: return PassHighlight.DockMissionsDock;
                case 12: return PassHighlight.TopBarChat;
                case 13: return PassHighlight.DockStoreMenu;
                case 14: return PassHighlight.ButtonClubs;
                case 15: return PassHighlight.ButtonRealTimeBattle;
                case 17: return PassHighlight.ButtonClubsMenu;
                case 76: return PassHighlight.ButtonTemple;
                case 84: return PassHighlight.NewComersAccount;
                default: return PassHighlight.NONE;
            }
        }

        /// <summary>
        /// The highlight that follows a dismissed highlight; NONE otherwise.
        /// </summary>
        public static PassHighlight HighlightAfterHighlight(PassHighlight highlight)
        {
            // The chains are TopBar to ButtonTraining, NamePanel to ButtonFight, GradePanel to
            // DockCharactersCollection and TopBarChat to SpotCard; each step ends there.
            switch (highlight)
            {
                case PassHighlight.TopBar:    return PassHighlight.ButtonTraining;
                case PassHighlight.NamePanel: return PassHighlight.ButtonFight;
                case PassHighlight.GradePanel: return PassHighlight.DockCharactersCollection;
                case PassHighlight.TopBarChat: return PassHighlight.SpotCard;
                default:                      return PassHighlight.NONE;
            }
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("current=").Append(CurrentTask == null ? "-" : CurrentTask.ID.ToString());
            sb.Append(";notif=").Append(shouldShowNotification)
              .Append(";standby=").Append(HasStandbyCall);
            sb.Append(";transition=").Append(CategoryForTransition).Append(";shown=").Append(ShownCategory);
            sb.Append(";flow=").Append(homePassFlowRunning);
            return sb.ToString();
        }

        private void Raise(ClintCityPassChange c) => Changed?.Invoke(c);

        public void Dispose() => Changed = null;
    }
}
