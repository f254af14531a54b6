/*
 * Switches the combat HUD into its desktop layout: Mount tags the host's Root with chud--land and
 * adds the desktop chrome, and Unmount reverses both steps.
 */
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop
{
    public sealed class CombatHudComposition : ICombatHUDUITKViewComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<ICombatHUDUITKViewCompositionHost, ICombatHUDUITKViewComposition>(
                UiPlatform.DesktopClient, h => new CombatHudComposition(h));
        }
        private readonly ICombatHUDUITKViewCompositionHost v;

        public CombatHudComposition(ICombatHUDUITKViewCompositionHost host) { v = host; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        public void Mount() { v.Root.AddToClassList("chud--land"); v.MountDesktopChrome(); }
        /// <summary>
        /// Also removes chud--compact, which Mount does not add; removing a class that Root lacks
        /// does nothing, so this works whether or not it was set.
        /// </summary>
        public void Unmount() { v.Root.RemoveFromClassList("chud--land"); v.Root.RemoveFromClassList("chud--compact"); v.UnmountDesktopChrome(); }
    }
}
