// Stand-in for the iOS Safari view plug-in (SFSafariView): no in-app browser here, nothing to show or dismiss.
public static class SFSafariView
{
    public static void LaunchUrl(string url) { }
    public static void Dismiss() { }
}
