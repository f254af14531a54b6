/*
 * Registers the desktop light-rewards composition. Mount hands building to the host, and ArtScale
 * sizes art from the item scale and the host's landscape cell size.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    public sealed class LightRewardsViewComposition : ILightRewardsViewComposition
    {
        readonly ILightRewardsViewCompositionHost v;
        public LightRewardsViewComposition(ILightRewardsViewCompositionHost view) { v = view; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<ILightRewardsViewCompositionHost, ILightRewardsViewComposition>(
                UiPlatform.Desktop, h => new LightRewardsViewComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        public void Mount() { v.BuildRewardsUITK(); }

        // The art scale follows the item scale relative to the landscape cell size.
        public float ArtScale(float itemScale, float cellPixels, float cellWorld)
        {
            // Scales linearly by the ratio of the given cell to the landscape cell. For example,
            // itemScale 2, cellWorld 1.5 and LR_LAND_CELL_WORLD 1 give 3.
            return itemScale * (cellWorld / v.LR_LAND_CELL_WORLD);
        }
    }
}
