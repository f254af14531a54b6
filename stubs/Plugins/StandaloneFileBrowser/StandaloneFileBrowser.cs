// Stand-in for the StandaloneFileBrowser plug-in (SFB): no native dialogs here, so every dialog answers "cancelled".
namespace SFB
{
    public partial class StandaloneFileBrowser
    {
        /// <summary>Returns no path (the user cancelled).</summary>
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect) => new string[0];
    }
}
