using System.Linq;
using UnityEngine;
using UR.Bootstrap;
using UR.Game.Screens;

namespace NewUI
{
    /// <summary>
    /// Hooks the new UI into the bootstrap: supplies the platform resolver and initializes
    /// every IInit component on a mounted screen.
    /// </summary>
    internal static class UIBootstrapBridge
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // This runs before any scene loads, so the resolver is set before the bootstrap mounts
            // a screen.
            UIBootstrap.PlatformResolver = UiPlatforms.Current;

            // IInit mount hook: every IInit component initialized on each mount.
            // Unsubscribe first so the handler is only registered once.
            UIBootstrap.ScreenMounted -= OnScreenMounted;
            UIBootstrap.ScreenMounted += OnScreenMounted;
        }

        static void OnScreenMounted(string id, GameObject go)
        {
            // Inactive children are included, so presenters on disabled objects are initialized
            // too.
            foreach (var init in go.GetComponentsInChildren<MonoBehaviour>(true).OfType<IInit>())
                init.Init();
        }
    }
}
