using UnityEngine;

namespace NewUI
{
    /// <summary>
    /// Registers the UI layer's cancel handling as the IDesktopCancel service
    /// before the first scene loads.
    /// </summary>
    internal sealed class DesktopCancel : IDesktopCancel
    {
        /// <summary>
        /// BeforeSceneLoad so the service is registered before any scene's objects can ask for it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() => Services.Register<IDesktopCancel>(new DesktopCancel());

        /// <summary>
        /// Forwards to UICancel; window-close requests go to the topmost open dialog through these
        /// two members.
        /// </summary>
        public int TopMostOrder() => UICancel.TopMostOrder();

        public bool TryCancelTopMost() => UICancel.TryCancelTopMost();

        // Whether a text field currently has keyboard focus.
        public bool IsEditingText => UINavMng.IsEditing;
    }
}
