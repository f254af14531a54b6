using System;

namespace UR.Game.Screens.Gallarex
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum GallarexChange
    {
        /// <summary>
        /// The only non-zero bit.
        /// </summary>
        None   = 0,
        Opened = 1 << 0,
    }

    // The only native call of the Gallarex screen (Application.OpenURL + the www. domain fix).
    public interface IGallarexServices
    {
        /// <summary>
        /// The host may adjust the domain before it opens the URL.
        /// </summary>
        void OpenUrl(string url);
    }
}
