/// <summary>
/// Exposes NewBloods building steps for the root, a scrim and a sheet.
/// </summary>
public interface INewBloodsUITKViewCompositionHost
{
    void MountRoot();
    void AddScrim();
    void AddSheet();
}
