// Engine members and a plug-in that helper 004c's files need (the lead reconciles them).
using System;

namespace UnityEngine
{
    public static partial class Application
    {
        /// <summary>The deep link that launched the app; empty when none.</summary>
        public static string absoluteURL { get; set; } = "";
        /// <summary>Raised when a deep link opens the running app.</summary>
        public static event Action<string> deepLinkActivated;
        /// <summary>Stand-in hook: delivers a deep link as the platform would.</summary>
        public static void ActivateDeepLink(string url) { absoluteURL = url ?? ""; deepLinkActivated?.Invoke(absoluteURL); }
    }
}

/// <summary>Stand-in for the iOS Safari view plug-in: nothing to show or dismiss here.</summary>
public static class SFSafariView
{
    public static void LaunchUrl(string url) { }
    public static void Dismiss() { }
}
