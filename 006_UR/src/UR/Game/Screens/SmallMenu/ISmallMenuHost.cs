/*
 * Host queries and actions behind the small menu: feature gates, badge and state facts, two
 * asynchronous loads that report a bool, navigation to a MenuItem and the quit prompt.
 */
namespace UR.Game.Screens.SmallMenu {
    public interface ISmallMenuHost {
        bool Unlocked(MenuGate gate);

        bool HubOpen { get; }
        bool HubNew { get; }

        bool MissionsBusy { get; }
        void LoadMissionsUnclaimed(System.Action<bool> done);

        void LoadPromoGauge(System.Action<bool> done);

        bool WarRunning { get; }
        bool ShowNewBloods { get; }
        bool InFightOrRift { get; }

        void Navigate(MenuItem item);

        void PromptQuit();
    }
}
