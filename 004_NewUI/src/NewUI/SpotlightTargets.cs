using System.Collections.Generic;
using UnityEngine.UIElements;

namespace NewUI
{
    // Registry of onboarding anchor targets, looked up by key. A target only counts while
    // it is attached to a panel.
    public static class SpotlightTargets
    {
        readonly static Dictionary<string, VisualElement> map = new Dictionary<string, VisualElement>();
        public static void Register(string key, VisualElement ve)
        {
            // Re-registering a key replaces the earlier element; a null or empty key or a null
            // element is ignored.
            if (!string.IsNullOrEmpty(key) && ve != null) map[key] = ve;
        }
        public static bool TryGet(string key, out VisualElement ve)
        {
            ve = null;
            // A registered element that has been detached from its panel reports false, so callers
            // fall back to the untargeted bubble.
            return !string.IsNullOrEmpty(key) && map.TryGetValue(key, out ve) && ve != null && ve.panel != null;
        }
    }
}
