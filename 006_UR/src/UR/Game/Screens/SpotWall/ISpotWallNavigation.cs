using System;

namespace UR.Game.Screens.SpotWall {
    public interface ISpotWallNavigation {
        void Report(SpotPost post);
        /// <summary>
        /// onBought runs only after a promotion purchase, so the wall can refresh.
        /// </summary>
        void Promote(SpotPost post, Action onBought);
        /// <summary>
        /// yes runs only when the player confirms.
        /// </summary>
        void Confirm(string titleKey, string textKey, Action yes);
        void PlayLikeSound();
        // Host file browser; hands back the image data and its extension.
        void PickImage(Action<string, string> picked);
    }
}
