/*
 * Gives a CombatHUD composition the Root and paired mount and unmount steps for the desktop
 * chrome.
 */
using UnityEngine.UIElements;

namespace NewUI
{
    public interface ICombatHUDUITKViewCompositionHost
    {
        VisualElement Root { get; }
        void MountDesktopChrome();
        void UnmountDesktopChrome();
    }
}
