/*
 * Pairs a Gallarex composition (platform Kind, Mount) with a host exposing MountSheet.
 */
using UR.Game.Screens;

public interface IGallarexViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IGallarexViewCompositionHost
{
    void MountSheet();
}
