using System;
using UnityEngine;

namespace UR.Game.Screens.Spotlight {
    /// <summary>
    /// Hidden shows nothing, Target highlights one element and Full covers the whole screen.
    /// </summary>
    public enum SpotlightMode {
        Hidden,
        Target,
        Full
    }

    public interface ISpotlightHost {
        // True and the rect in panel space when the target is shown and
        // laid out.
        bool TryGetTarget(string key, out Rect rect);

        /// <summary>
        /// Null is allowed when no target key applies.
        /// </summary>
        void ScreenViewShown(string keyOrNull);

        void TapFollowed();

        void Warn(string message);
    }

    [Flags]
    public enum SpotlightChange {
        None = 0,
        Target = 1 << 0,
        Full = 1 << 1,
        Hidden = 1 << 2
    }
}
