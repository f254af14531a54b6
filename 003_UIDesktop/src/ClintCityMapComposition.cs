using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UI;
using UR.Game.Screens;
using UR.Game.Screens.ClintCityMap;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop composition of the city map: mounts the sheet. Pure delegation onto
    /// the flat composition contracts (zero logic ever crosses). Register() is a
    /// [RuntimeInitializeOnLoad] — before any Context instantiates a View, no
    /// scene-Awake timing.
    /// </summary>
    public sealed class ClintCityMapComposition : IClintCityMapUITKViewComposition
    {
        /// <summary>
        /// The host builds the map sheet; this class holds no map state.
        /// </summary>
        private readonly IClintCityMapUITKViewCompositionHost v;

        public ClintCityMapComposition(IClintCityMapUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Runs at SubsystemRegistration, so the registry already holds this factory before any
            // scene code asks for the city map composition.
            UiCompositions.Register<IClintCityMapUITKViewCompositionHost, IClintCityMapUITKViewComposition>(
                UiPlatform.DesktopClient, h => new ClintCityMapComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// Mounting is the whole desktop contribution here; layout and content come from the host.
        /// </summary>
        public void Mount() { v.MountSheet(); }
    }
}
