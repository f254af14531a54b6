/*
 * Pairs a SlotInMachinePrefab composition (Kind, Mount) with a host exposing MountNothing.
 */
using UR.Game.Screens;

public interface ISlotInMachinePrefabComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ISlotInMachinePrefabCompositionHost
{
    void MountNothing();
}
