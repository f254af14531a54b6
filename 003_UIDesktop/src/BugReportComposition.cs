using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the bug-report sheet: mounts the desktop sheet.
    /// Delegation onto the composition host (zero logic).
    /// </summary>
    public sealed class BugReportComposition : IBugReportUITKViewComposition
    {
        /// <summary>
        /// The only dependency; the sheet itself is built and owned by the host.
        /// </summary>
        private readonly IBugReportUITKViewCompositionHost v;

        public BugReportComposition(IBugReportUITKViewCompositionHost host) { v = host; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The attribute uses fully qualified names because this file imports no UnityEngine
            // namespace.
            UiCompositions.Register<IBugReportUITKViewCompositionHost, IBugReportUITKViewComposition>(
                UiPlatform.DesktopClient, h => new BugReportComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// A single step: the desktop layout needs nothing beyond the host's sheet.
        /// </summary>
        public void Mount() { v.MountSheet(); }
    }
}
