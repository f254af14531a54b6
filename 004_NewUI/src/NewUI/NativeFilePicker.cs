namespace NewUI
{
    /// <summary>
    /// The image picker of the upload buttons (avatar, spot attachments): the system's open-file
    /// dialog; an empty path when the player cancels. The callers check the file's type.
    /// </summary>
    public static class NativeFilePicker
    {
        public static string PickImage(string title)
        {
            string[] paths = SFB.StandaloneFileBrowser.OpenFilePanel(title, "", "", false);
            return paths != null && paths.Length > 0 ? paths[0] : "";
        }
    }
}
