using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

// UI Toolkit presentation for the rift's floating combat numbers: one-shot pops and
// overhead damage labels. A new pop on an element stops the one still running on it.
public static class RiftNumberMotion
{
    private static readonly Dictionary<VisualElement, ValueAnimation<float>> running = new Dictionary<VisualElement, ValueAnimation<float>>();

    private struct Recent
    {
        public Vector2 Pos;
        public float Time;
    }

    private static readonly List<Recent> recent = new List<Recent>();

    // A brief scale overshoot - the diegetic counter animation. `flash` tints the
    // element towards a colour and back, for signed gains and losses.
    public static void Pop(VisualElement ve, float strength = 1f, Color? flash = null)
    {
        // Elements not attached to a panel cannot animate, so they are skipped.
        if (ve == null || ve.panel == null) return;
        RiftMotionSettings t = RiftMotionSettings.Current;
        float amp = RiftMotionSettings.Amp;
        if (amp <= 0f) return;
        float peak = 1f + (t.NumberPopScale - 1f) * strength * amp;
        // Example: DurationScale 1.1 gives round(352) = 352 ms.
        int ms = Mathf.RoundToInt(320f * t.DurationScale);
        ValueAnimation<float> prev;
        if (running.TryGetValue(ve, out prev) && prev != null) prev.Stop();
        bool flashOn = flash.HasValue && !RiftMotionSettings.Reduced && t.FlashIntensity > 0f;
        ValueAnimation<float> a = ve.experimental.animation.Start(0f, 1f, ms, (e, v) =>
        {
            float s = 1f + (peak - 1f) * Elastic(v);
            e.style.scale = new Scale(new Vector2(s, s));
            if (flashOn)
            {
                // Flash up in the first third, then ride back to the authored colour.
                e.style.color = v < 0.35f
                    ? new StyleColor(Color.Lerp(flash.Value, Color.white, v / 0.35f * (1f - t.FlashIntensity)))
                    : new StyleColor(StyleKeyword.Null);
            }
        });
        a.OnCompleted(() =>
        {
            // Inline scale and colour are cleared, so the stylesheet values apply again.
            ve.style.scale = new StyleScale(StyleKeyword.Null);
            if (flashOn) ve.style.color = new StyleColor(StyleKeyword.Null);
            running.Remove(ve);
        });
        running[ve] = a;
    }

    // Pop envelope on [0,1]: eases up to 1 over the first quarter, then rings down to 0.
    public static float Elastic(float t)
    {
        if (t < 0.25f)
        {
            float u = t / 0.25f;
            // The cubic ease-out rises from 0 to 1 over the first quarter. The ring that follows
            // ends at exactly 0 when t = 1.
            return 1f - (1f - u) * (1f - u) * (1f - u);
        }
        float w = (t - 0.25f) / 0.75f;
        return Mathf.Exp(-5f * w) * Mathf.Cos(w * 10f) * (1f - w);
    }

    // Weight tier from the number's own magnitude (its localised text carries it), so
    // a 50-strength hit reads differently from a 300 without any inspector wiring.
    public static int Tier(string text)
    {
        // Digits only, never int.Parse: localised text may carry separators.
        int value = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch >= '0' && ch <= '9')
            {
                value = value * 10 + (ch - '0');
                // Stops accumulating past 100000 so the int cannot overflow. Every digit is kept,
                // so "1.5" reads as 15.
                if (value > 100000) break;
            }
        }
        // Tiers run 0 to 3 at thresholds of 50, 150 and 300.
        return value >= 300 ? 3 : value >= 150 ? 2 : value >= 50 ? 1 : 0;
    }

    // Vertical slot for a popup near `pos`: each recent popup within reach pushes the
    // next one up a line.
    public static float StackOffset(Vector2 pos)
    {
        float now = Time.realtimeSinceStartup;
        int near = 0;
        for (int i = recent.Count - 1; i >= 0; i--)
        {
            // Entries older than 0.45 s expire. Within 60 px, each remaining entry pushes this
            // popup up by 36 px.
            if (now - recent[i].Time > 0.45f) recent.RemoveAt(i);
            else if ((recent[i].Pos - pos).sqrMagnitude < 60f * 60f) near++;
        }
        recent.Add(new Recent { Pos = pos, Time = now });
        return near * 36f;
    }

    // The overhead damage number: it pops in at its card, then drifts up or down while
    // fading. Heavier hits last longer and pop bigger.
    public static void Float(VisualElement lbl, float startTop, bool goUp, int tier)
    {
        RiftMotionSettings t = RiftMotionSettings.Current;
        // Amp is floored above zero so the label still shows at zero intensity, and capped at 1 so
        // it never over-pops.
        float amp = Mathf.Max(0.0001f, RiftMotionSettings.Amp);
        float peak = 1f + (t.NumberPopScale - 1f) * (1f + tier * 0.45f) * Mathf.Min(1f, amp);
        float dist = (goUp ? -1f : 1f) * (26f + tier * 6f);
        // Example: tier 3 gives (620 + 330) × DurationScale = 950 ms, with a 44 px drift.
        int ms = Mathf.RoundToInt((620f + tier * 110f) * t.DurationScale);
        lbl.style.opacity = 0f;
        lbl.experimental.animation.Start(0f, 1f, ms, (e, v) =>
        {
            // Pop to the peak over the first 8%, then spring back while rising.
            float s;
            // Starts 12% above the peak and settles to it over the first 8%.
            if (v < 0.08f) s = Mathf.Lerp(peak * 1.12f, peak, v / 0.08f);
            else s = 1f + (peak - 1f) * Mathf.Max(0f, Elastic(0.25f + (v - 0.08f) * 1.3f));
            e.style.scale = new Scale(new Vector2(s, s));
            float rise = 1f - Mathf.Pow(1f - Mathf.Clamp01(v / 0.55f), 3f); // ease-out drift
            e.style.top = startTop + dist * rise;
            // Fades in over the first 6% and fades out over the last 30%. The label removes itself
            // when done.
            e.style.opacity = v < 0.06f ? v / 0.06f : (v > 0.7f ? 1f - (v - 0.7f) / 0.3f : 1f);
        }).Ease(Easing.Linear).OnCompleted(() => lbl.RemoveFromHierarchy());
    }
}
