/*
 * Host calls for the training loading screen: a screen-view report, showing or hiding it and a
 * delayed callback, with flag bits for shown and hidden.
 */
namespace UR.Game.Screens.TrainingLoading {
    public interface ITrainingLoadingHost {
        void ScreenView(string kind);
        void SetActive(bool active);
        void After(float seconds, System.Action then);
    }

    [System.Flags]
    public enum TrainingLoadingChange {
        None = 0,
        Shown = 1 << 0,
        Hidden = 1 << 1
    }
}
