using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UI;
using UR.Game.Screens;
using UR.Game.Screens.ClintCityPass;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop variation of the city pass body. The content lives in the shared
    /// sheet and view composition; this composition only mounts the sheet.
    /// </summary>
    public sealed class ClintCityPassComposition : IClintCityPassUITKViewComposition
    {

        /// <summary>
        /// Declared before the field here, but it is the same fixed desktop value as in the other
        /// compositions.
        /// </summary>
        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        private readonly IClintCityPassUITKViewCompositionHost v;

        /// <summary>
        /// The host is kept for Mount; nothing else is stored.
        /// </summary>
        public ClintCityPassComposition(IClintCityPassUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Pairs with the separate ClintCityPassViewComposition, which registers only a caps
            // object under its own interface.
            UiCompositions.Register<IClintCityPassUITKViewCompositionHost, IClintCityPassUITKViewComposition>(
                UiPlatform.DesktopClient, h => new ClintCityPassComposition(h));
        }

        /// <summary>
        /// Mounts the sheet; the pass content is left to the shared code.
        /// </summary>
        public void Mount() { v.MountSheet(); }
    }
}
