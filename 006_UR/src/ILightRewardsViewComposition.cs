/*
 * Pairs a LightRewards composition, which mounts and derives an art scale from item scale and cell
 * sizes, with a host that builds rewards and reports LR_LAND_CELL_WORLD.
 */
using UR.Game.Screens;

public interface ILightRewardsViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    float ArtScale(float itemScale, float cellPixels, float cellWorld);
}
public interface ILightRewardsViewCompositionHost
{
    void BuildRewardsUITK();
    float LR_LAND_CELL_WORLD { get; }
}
