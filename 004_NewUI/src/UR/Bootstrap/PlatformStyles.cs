using System;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UR.Bootstrap
{
    /// <summary>Marks a view's root with its platform's class (gp-platform-phone, gp-platform-tablet,
    /// gp-platform-desktop, gp-platform-webgl), so one style sheet serves every platform.</summary>
    public static class PlatformStyles
    {
        public const string Prefix = "gp-platform-";

        public static string ClassOf(UiPlatform p) => Prefix + p.ToString().ToLowerInvariant();

        public static void Add(VisualElement root)
        {
            if (root == null) return;
            // A remount may run on another platform: the old class goes first.
            foreach (UiPlatform p in Enum.GetValues(typeof(UiPlatform))) root.RemoveFromClassList(ClassOf(p));
            root.AddToClassList(ClassOf(UIBootstrap.Platform));
        }
    }
}
