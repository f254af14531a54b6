/// <summary>
/// Exposes Poll building steps for the root, a scrim and a sheet.
/// </summary>
public interface IPollUITKViewCompositionHost
{
    void MountRoot();
    void AddScrim();
    void AddSheet();
}
