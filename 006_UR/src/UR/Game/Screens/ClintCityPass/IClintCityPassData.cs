/*
 * Splits the ClintCityPass into two parts. A data source holds tasks, lookup by id and
 * per-category counts split by finished state. It also loads with done and failed callbacks, marks
 * tasks viewed, shows Kate tasks or categories, handles visa milestones and flags Newcomer. A host
 * reports whether home is active or available, refreshes the pass notification and locked content,
 * shows a clan and returns home.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.ClintCityPass
{
    public interface IClintCityPassData
    {
        List<PassTask> Tasks { get; }
        PassTask GetTask(int id);
        int CountForCategory(PassTask.CATEGORY category, bool finished);
        void Load(Action done, Action failed);
        void MarkViewed(int taskId, Action done);
        void ShowKateTask(int taskId, PassHighlight highlight, PassTask.CATEGORY category, Action<bool> resolved);
        void ShowKateCategory(int categoryId);
        void VisaMilestone(int taskId);
        bool Newcomer { get; }
    }

    public interface IClintCityPassHost
    {
        bool HomeSceneActive { get; }
        bool HomeViewActive { get; }
        bool HomeAvailable { get; }
        void RefreshPassNotification();
        void ShowClan(int clanId);
        void BackHome();
        void RefreshLockedContent();
    }
}
