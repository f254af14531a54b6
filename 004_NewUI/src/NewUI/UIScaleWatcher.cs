/*
 * Keeps one persistent watcher object that polls every frame for a change in screen size or
 * windowed display factor, then asks UITK to rescale open documents and raises the compact-changed
 * event only when the compact flag flips.
 */
using UnityEngine;

namespace NewUI
{
    #region ScaleWatcher
    /// <summary>
    /// Refreshes the scale of open documents when the screen size or the *WindowedDisplayFactor* changes
    /// </summary>
    public class UIScaleWatcher : MonoBehaviour
    {
        static UIScaleWatcher instance;
        int lastWidth;
        int lastHeight;
        bool lastCompact;
        float lastDisplayFactor;

        /// <summary>
        /// Creates the watcher at most once and keeps it across scene loads. It seeds the last-seen
        /// values so the first Update does not refresh needlessly.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("UIScaleWatcher");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<UIScaleWatcher>();
            instance.lastWidth = Screen.width;
            instance.lastHeight = Screen.height;
            instance.lastCompact = UITK.IsCompact;
            instance.lastDisplayFactor = UITK.WindowedDisplayFactor;
        }

        void Update()
        {
            float df = UITK.WindowedDisplayFactor;
            // Approximately keeps tiny float differences in the display factor from triggering a
            // rescale every frame.
            if (Screen.width == lastWidth && Screen.height == lastHeight && Mathf.Approximately(df, lastDisplayFactor)) return;
            lastWidth = Screen.width;
            lastHeight = Screen.height;
            lastDisplayFactor = df;
            UITK.RefreshScaleForOpenDocuments();
            // Compact mode is re-read only after a size or factor change, so it is never polled on
            // idle frames.
            bool c = UITK.IsCompact;
            if (c == lastCompact) return;
            lastCompact = c;
            UITK.RaiseCompactChanged();
        }
    }
    #endregion ScaleWatcher
}
