/*
 * Pairs a Support composition, which mounts and says whether attachments can be picked, with a
 * MountSheet host.
 */
using UR.Game.Screens;

public interface ISupportUITKViewComposition
{
    UiPlatform Kind { get; }
    bool CanPickAttachment { get; }
    void Mount();
}

public interface ISupportUITKViewCompositionHost
{
    void MountSheet();
}
