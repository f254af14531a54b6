/*
 * Pairs a FormatInfos composition (platform Kind, Mount) with a host exposing MountSheet.
 */
using UR.Game.Screens;

public interface IFormatInfosUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IFormatInfosUITKViewCompositionHost
{
    void MountSheet();
}
