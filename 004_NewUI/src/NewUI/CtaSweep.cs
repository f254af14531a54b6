using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// The light sweep that crosses the calls to action (gold-relief buttons and "cta" elements)
    /// every few seconds. Every clickable is registered; only those that carry a CTA class once on a
    /// panel get the sweep. Elements with their own sheen are excluded.
    /// </summary>
    public static class CtaSweep
    {
        public const string SweepClass = "cta-sweep";
        const long PeriodMs = 5200L;
        static readonly ConditionalWeakTable<VisualElement, object> registered = new ConditionalWeakTable<VisualElement, object>();
        static readonly ConditionalWeakTable<VisualElement, object> excluded = new ConditionalWeakTable<VisualElement, object>();

        static bool IsCta(VisualElement ve) => ve.ClassListContains(UITK.GoldReliefClass) || ve.ClassListContains("cta");

        public static void Register(VisualElement ve)
        {
            if (ve == null || excluded.TryGetValue(ve, out _) || registered.TryGetValue(ve, out _)) return;
            registered.Add(ve, null);
            ve.RegisterCallback<AttachToPanelEvent>(_ => Arm(ve));
            // The CTA class may be added right after registering: checked on the next tick.
            if (ve.panel != null) ve.schedule.Execute(() => Arm(ve));
        }

        public static void Exclude(VisualElement ve)
        {
            if (ve != null && !excluded.TryGetValue(ve, out _)) excluded.Add(ve, null);
        }

        static void Arm(VisualElement ve)
        {
            if (excluded.TryGetValue(ve, out _) || ve.ClassListContains(SweepClass) || !IsCta(ve)) return;
            ve.AddToClassList(SweepClass);
            var band = UITK.AttachSheen(ve);
            // Buttons armed together do not sweep in step.
            ve.schedule.Execute(() =>
            {
                if (ve.panel != null && ve.resolvedStyle.display != DisplayStyle.None) UITK.RunSheen(band);
            }).StartingIn(800L + (long)UnityEngine.Random.Range(0, 2400)).Every(PeriodMs);
        }
    }
}
