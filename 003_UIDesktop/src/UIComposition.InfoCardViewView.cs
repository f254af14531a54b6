/*
 * Registers a host-less desktop composition for the info card stage. It carries fixed camera
 * field-of-view values: 54 normally and 60 when zoomed.
 */
using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    public sealed class InfoCardViewComposition : IInfoCardViewComposition
    {
        // The standard stage framing — nothing else lives in this composition.
        public UR.Game.Screens.InfoCardStage.InfoCardStageCaps Caps { get; } = new UR.Game.Screens.InfoCardStage.InfoCardStageCaps
        {
            Fov = 54f,
            ZoomFov = 60f,
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // The factory takes no host, since the composition supplies only the Caps values.
            UiCompositions.Register<IInfoCardViewComposition>(UiPlatform.Desktop,
                () => new InfoCardViewComposition());
        }

        public UiPlatform Kind => UiPlatform.Desktop;
    }
}
