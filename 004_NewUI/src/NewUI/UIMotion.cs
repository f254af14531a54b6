/*
 * Runs repeating, clock-driven transform animations on UI Toolkit elements, along with two effects
 * that manage their own schedules. Add creates an Entry for an element and hooks its attach and
 * detach events. Attach files the entry under its panel and starts that panel's Tick schedule on
 * first use. Detach unlists the entry, clears its transform styles and pauses the schedule once
 * the panel's list is empty. Tick filters out hidden or off-screen entries and passes the rest to
 * Apply, which turns real time plus each entry's random phase into rotate, scale, translate or
 * opacity through Cycle and Wave. HeartLike and ClanLoader use their own per-element schedules and
 * never touch the shared dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    // Procedural motion for UI Toolkit elements. Each element registers ONE
    // motif; a single scheduled driver per panel animates all of that panel's
    // active elements using the explicit `translate`/`scale`/`rotate` style
    // properties.
    //
    //  - elements that are hidden or outside the panel's bounds are skipped
    //  - Time.realtimeSinceStartup: Time.time is frozen while
    //    Time.timeScale == 0, so time-based animation would stall
    //  - drivers run on panel.visualTree.schedule, one per panel
    //  - nothing runs while Application.isFocused is false
    public static class UIMotion
    {
        // Active entries keyed on their owning panel, so one panel's detach
        // never pauses another panel's animations.
        private static readonly Dictionary<IPanel, List<Entry>> byPanel = new Dictionary<IPanel, List<Entry>>();

        // One 60 Hz schedule per panel that owns animated elements, torn down
        // when its last element detaches.
        private static readonly Dictionary<IPanel, IVisualElementScheduledItem> drivers =
            new Dictionary<IPanel, IVisualElementScheduledItem>();

        // Adds a sweeping shine overlay to a badge.
        public static void AddShine(VisualElement badge)
        {
            if (badge == null)
            {
                return;
            }

            // Hidden overflow clips the overlay, so the shine that Apply slides from -160% to
            // +160% of its own width only shows while it crosses the badge.
            badge.style.overflow = Overflow.Hidden;
            VisualElement shine = new VisualElement();
            shine.AddToClassList("badge-shine");
            // Ignoring picking keeps the overlay from taking pointer events meant for the badge.
            shine.pickingMode = PickingMode.Ignore;
            badge.Add(shine);
            // The overlay is registered after it joins the badge, so if the badge is already in a
            // panel, Add attaches it at once.
            Add(shine, Motif.Shine);
        }

        public static void Add(VisualElement el, Motif motif)
        {
            if (el == null)
            {
                return;
            }

            // opt into dirty-marking when our transforms go on (see Apply)
            el.usageHints |= UsageHints.DynamicTransform;
            // Crown motifs pivot at 50% across and 90% down, so their rotation rocks the element
            // about its base rather than its centre.
            if (motif == Motif.CrownGold || motif == Motif.CrownSway)
            {
                el.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(90f));
            }

            // Random.value gives a phase in [0,1] that Cycle adds to the cycle position, so
            // elements sharing a motif are out of step; CrownGold ignores it and passes 0.
            Entry entry = new Entry { el = el, motif = motif, phase = UnityEngine.Random.value };
            if (motif == Motif.Wave)
            {
                el.style.transformOrigin = new TransformOrigin(Length.Percent(70f), Length.Percent(90f));
                // Hover is tracked on the parent when there is one, so pointing anywhere on the
                // container speeds up the wave; both callbacks write to the same Entry that Apply
                // reads.
                CallbackEventHandler hoverArea = el.parent ?? (CallbackEventHandler)el;
                hoverArea.RegisterCallback<PointerEnterEvent>(_ => entry.hovered = true);
                hoverArea.RegisterCallback<PointerLeaveEvent>(_ => entry.hovered = false);
            }

            // Track by attach/detach, so the entry follows the element's panel.
            el.RegisterCallback<AttachToPanelEvent>(e => Attach(e.destinationPanel, entry));
            // When an element moves between panels, Detach runs for the old panel and Attach for
            // the new one, so each panel's list and driver stay consistent.
            el.RegisterCallback<DetachFromPanelEvent>(e => Detach(e.originPanel, entry));
            // The events only report later attaches, so an element that is already in a panel must
            // be attached here.
            if (el.panel != null)
            {
                Attach(el.panel, entry);
            }
        }

        private static void Attach(IPanel panel, Entry entry)
        {
            if (!byPanel.TryGetValue(panel, out List<Entry> list))
            {
                byPanel[panel] = list = new List<Entry>();
            }

            // This linear check keeps an entry in the list at most once, even if Attach runs twice
            // for the same panel.
            if (!list.Contains(entry))
            {
                list.Add(entry);
            }

            if (!drivers.ContainsKey(panel))
            {
                // Every(16) repeats roughly every 16 ms, about 60 Hz; the closure captures the
                // panel so Tick looks up only that panel's list.
                drivers[panel] = panel.visualTree.schedule.Execute(() => Tick(panel)).Every(16);
            }
        }

        private static void Detach(IPanel panel, Entry entry)
        {
            // A null or unknown panel has nothing listed, so there is nothing to undo.
            if (panel == null || !byPanel.TryGetValue(panel, out List<Entry> list))
            {
                return;
            }

            list.Remove(entry);
            // Setting these to Null drops the inline values, so the element falls back to its
            // stylesheet values instead of keeping a mid-animation pose.
            entry.el.style.translate = StyleKeyword.Null;
            entry.el.style.scale = StyleKeyword.Null;
            entry.el.style.rotate = StyleKeyword.Null;
            if (list.Count > 0)
            {
                return;
            }

            byPanel.Remove(panel);
            if (drivers.TryGetValue(panel, out IVisualElementScheduledItem driver))
            {
                // The paused driver is also removed from the dictionary, so the next Attach to
                // this panel creates a new one.
                driver.Pause();
                drivers.Remove(panel);
            }
        }

        private static void Tick(IPanel panel)
        {
            // While the app is unfocused, Tick returns early, so elements hold their last pose
            // rather than resetting.
            if (!Application.isFocused || !byPanel.TryGetValue(panel, out List<Entry> list))
            {
                return;
            }

            float t = Time.realtimeSinceStartup;
            Rect panelBounds = panel.visualTree.worldBound;
            foreach (Entry entry in list)
            {
                VisualElement el = entry.el;
                // Skipped elements keep whatever transform they last received until they become
                // visible or on-panel again.
                if (el.resolvedStyle.display == DisplayStyle.None ||
                    el.resolvedStyle.visibility == Visibility.Hidden ||
                    !panelBounds.Overlaps(el.worldBound))
                {
                    continue;
                }

                Apply(entry, t);
            }
        }

        // One-shot heart-burst on the clicked heart: the heart "hops" and
        // four small hearts drift off and fade
        public static void HeartLike(VisualElement heart)
        {
            if (heart?.panel == null)
            {
                return;
            }

            float t0 = Time.realtimeSinceStartup;

            // The "hop" on the icon itself: quick scale pop and settle back
            IVisualElementScheduledItem jump = null;
            // jump is declared first so the lambda can pause its own schedule; the lambda first
            // runs after Execute has returned and jump has been assigned.
            jump = heart.schedule.Execute(() =>
            {
                float u = (Time.realtimeSinceStartup - t0) / 0.5f;
                if (u >= 1f)
                {
                    heart.style.scale = StyleKeyword.Null;
                    jump.Pause();
                    return;
                }

                // step rises from 0 to 1 over the first 35% (0.175 s) and falls back over the
                // rest; at u=0.675, (0.325/0.65)=0.5 gives a smoothstep of 0.5 and a scale of 1.3.
                float step = u < 0.35f
                    ? Mathf.SmoothStep(0f, 1f, u / 0.35f)
                    : 1f - Mathf.SmoothStep(0f, 1f, (u - 0.35f) / 0.65f);
                heart.style.scale = new Scale(Vector3.one * (1f + 0.6f * step));
            }).Every(16);

            VisualElement parent = heart.panel.visualTree;
            Vector2 center = heart.worldBound.center;
            // The small hearts are children of the root and are placed with left/top, so the
            // heart's world centre is converted into the root's local space.
            Vector2 burstAt = parent.WorldToLocal(center);
            for (int i = 0; i < 4; i++)
            {
                Label small = new Label("\uF004");
                small.AddToClassList("fas");
                small.AddToClassList("heart-float");
                small.pickingMode = PickingMode.Ignore;
                small.usageHints = UsageHints.DynamicTransform;
                float dx = UnityEngine.Random.Range(-18f, 18f);
                float rot = UnityEngine.Random.Range(-25f, 25f);
                // The delays are 0, 0.08, 0.16 and 0.24 s, so the last heart finishes
                // 0.24+1.1=1.34 s after t0.
                float delay = i * 0.08f;
                small.style.left = burstAt.x - 7f;
                small.style.top = burstAt.y - 7f;
                // Each heart starts invisible because its schedule returns early while u is below
                // 0, that is, during its delay.
                small.style.opacity = 0f;
                parent.Add(small);

                IVisualElementScheduledItem fly = null;
                fly = small.schedule.Execute(() =>
                {
                    float u = (Time.realtimeSinceStartup - t0 - delay) / 1.1f;
                    if (u < 0f)
                    {
                        return;
                    }

                    if (u >= 1f)
                    {
                        fly.Pause();
                        // The schedule is paused and the label removed, so no finished hearts
                        // remain in the tree.
                        small.RemoveFromHierarchy();
                        return;
                    }

                    small.style.opacity = 1f - u;
                    small.style.scale = new Scale(Vector3.one * Mathf.Lerp(0.6f, 1.1f, u));
                    // Each heart drifts sideways by up to its random dx (±18) and rises 90 units
                    // over its 1.1 s flight.
                    small.style.translate = new Translate(dx * u, -90f * u);
                    small.style.rotate = new Rotate(new Angle(rot * u));
                }).Every(16);
            }
        }

        private static readonly string[] LoaderFactions = { "Leaders", "Psychos", "Oculus", "Urbans" };

        // Loader animation: the four faction logos in a stack, each fading,
        // shrinking and tilting away in turn
        public static VisualElement ClanLoader()
        {
            VisualElement host = new VisualElement();
            host.AddToClassList("clan-loader");
            List<VisualElement> logos = new List<VisualElement>();
            foreach (string faction in LoaderFactions)
            {
                VisualElement logo = new VisualElement();
                logo.AddToClassList("clan-loader-logo");
                logo.pickingMode = PickingMode.Ignore;
                logo.usageHints = UsageHints.DynamicTransform;
                // Sprites load from Resources under UITK/Factions/ plus the name; if one is
                // missing, that logo is left without a background.
                Sprite icon = Resources.Load<Sprite>("UITK/Factions/" + faction);
                if (icon != null)
                {
                    logo.style.backgroundImage = new StyleBackground(icon);
                }

                host.Add(logo);
                logos.Add(logo);
            }

            float t0 = Time.realtimeSinceStartup;
            host.schedule.Execute(() =>
            {
                // The loop keeps running with host; while host has no panel, the callback returns
                // without touching the logos.
                if (host.panel == null)
                {
                    return;
                }

                float t = Time.realtimeSinceStartup - t0;
                const float period = 2.4f;
                const float stagger = 0.6f;
                for (int i = 0; i < logos.Count; i++)
                {
                    // each logo's own little cycle - fade in, hold, tilt
                    // away - offset by `stagger` so they pass one another
                    float u = Mathf.Repeat((t - i * stagger) / period, 1f);
                    // With a 2.4 s period and a 0.6 s stagger, each logo lags the previous one by
                    // a quarter cycle; swing stays 0 until u=0.25, ramps linearly to 1 by 0.35 and
                    // then holds, so at u=0.3 the opacity is 0.5, the scale 0.85 and the rotation
                    // -7°.
                    float swing = u < 0.25f ? 0f : (u < 0.35f ? (u - 0.25f) / 0.1f : 1f);
                    float fade = u < 0.1f ? u / 0.1f : 1f;
                    logos[i].style.opacity = (1f - swing) * fade;
                    logos[i].style.scale = new Scale(Vector3.one * Mathf.Lerp(1f, 0.7f, swing));
                    logos[i].style.rotate = new Rotate(new Angle(-14f * swing));
                }
            }).Every(16);
            return host;
        }

        private static float Cycle(float t, float period, float phase)
        {
            // The result wraps into [0,1): t=7, period=6 and phase=0.5 give 1.1667+0.5=1.6667,
            // which becomes 0.6667.
            return Mathf.Repeat(t / period + phase, 1f);
        }

        /// <summary>
        /// Wave(0)=0, Wave(0.5)=1 and Wave(1)=0, so it serves as an amplitude factor that starts
        /// and ends at rest.
        /// </summary>
        private static float Wave(float u)
        {
            // smooth 0 -> 1 -> 0 across one cycle (cos bell on a cycle phase)
            return 0.5f - (0.5f * Mathf.Cos(u * Mathf.PI * 2f));
        }

        private static void Apply(Entry e, float t)
        {
            VisualElement el = e.el;
            switch (e.motif)
            {
                case Motif.Float:
                    // The element rises 5 units and settles back once every 6 s.
                    el.style.translate = new Translate(0f, -5f * Wave(Cycle(t, 6f, e.phase)));
                    break;

                case Motif.Pulse:
                    // Peak scale is 1.06 every 2.4 s; NewPulse uses the same timing with a peak of
                    // 1.1.
                    el.style.scale = new Scale(Vector3.one * (1f + (0.06f * Wave(Cycle(t, 2.4f, e.phase)))));
                    break;

                case Motif.NewPulse:
                    el.style.scale = new Scale(Vector3.one * (1f + (0.1f * Wave(Cycle(t, 2.4f, e.phase)))));
                    break;

                case Motif.Gift:
                    float gift = Cycle(t, 4f, e.phase);
                    // The element is still for 86% of its 4 s cycle (3.44 s), then plays one bell
                    // over 0.56 s that peaks at -12° and 1.12 scale.
                    float giftWave = gift < 0.86f ? 0f : Wave((gift - 0.86f) / 0.14f);
                    el.style.rotate = new Rotate(new Angle(-12f * giftWave));
                    el.style.scale = new Scale(Vector3.one * (1f + (0.12f * giftWave)));
                    break;

                case Motif.Dice:
                    float dice = Cycle(t, 5f, e.phase);
                    // The element idles for 82% of its 5 s cycle, then tilts to -25° and lifts 3
                    // units over the remaining 0.9 s.
                    float diceWave = dice < 0.82f ? 0f : Wave((dice - 0.82f) / 0.18f);
                    el.style.rotate = new Rotate(new Angle(-25f * diceWave));
                    el.style.translate = new Translate(0f, -3f * diceWave);
                    break;

                case Motif.CrownGold:
                    // piecewise rock: each beat ends exactly at 0°
                    float shine = Cycle(t, 1.6f, 0f);
                    float cg;
                    float cgLift;
                    if (shine < 0.3f)
                    {
                        float d = Mathf.SmoothStep(0f, 1f, shine / 0.3f);
                        cg = -8f * d;
                        cgLift = 3f * d;
                    }
                    else if (shine < 0.6f)
                    {
                        float r = Mathf.SmoothStep(0f, 1f, (shine - 0.3f) / 0.3f);
                        cg = Mathf.Lerp(-8f, 6f, r);
                        cgLift = 3f * (1f - r);
                    }
                    else
                    {
                        float b = Mathf.SmoothStep(0f, 1f, (shine - 0.6f) / 0.4f);
                        cg = Mathf.Lerp(6f, 0f, b);
                        cgLift = 0f;
                    }

                    el.style.rotate = new Rotate(new Angle(cg));
                    el.style.translate = new Translate(0f, -cgLift);
                    break;

                case Motif.Wave:
                    bool waving = e.hovered;
                    // When hovered, the element waves continuously with a 0.9 s period; otherwise
                    // it waves once during the first 16% (0.96 s) of a 6 s cycle.
                    float waving_period = waving ? 0.9f : 6f;
                    float at = Cycle(t, waving_period, e.phase);
                    float inWindow = waving ? 1f : 0.16f;
                    float cm = 0f;
                    if (at < inWindow)
                    {
                        float q = at / inWindow;
                        // The first half of the window swings out to 18° and back, the second half
                        // to -10° and back; q=0.25 gives 18° and q=0.75 gives -10°.
                        cm = q < 0.5f
                            ? 18f * Mathf.Sin(q * 2f * Mathf.PI)
                            : -10f * Mathf.Sin((q - 0.5f) * 2f * Mathf.PI);
                    }

                    el.style.rotate = new Rotate(new Angle(cm));
                    break;

                case Motif.Shine:
                    float s = Cycle(t, 2.8f, e.phase);
                    // The shine is hidden for 55% of its 2.8 s cycle (1.54 s), then sweeps
                    // linearly over 1.26 s; at s=0.775, travel is 0.5 and the offset is 0%.
                    float travel = s < 0.55f ? 0f : (s - 0.55f) / 0.45f;
                    el.style.translate = new Translate(Length.Percent(Mathf.Lerp(-160f, 160f, travel)), 0f);
                    el.style.opacity = s < 0.55f ? 0f : 1f;
                    break;

                case Motif.CrownSway:
                    // The element sways ±6° on a sine every 2.4 s, about the base pivot set in
                    // Add.
                    el.style.rotate = new Rotate(new Angle(6f * Mathf.Sin(Cycle(t, 2.4f, e.phase) * Mathf.PI * 2f)));
                    break;
            }
        }

        /// <summary>
        /// Apply's switch has no default, so a motif without a case there gets no motion.
        /// </summary>
        public enum Motif
        {
            Float,
            Pulse,
            NewPulse,
            Gift,
            Dice,
            CrownGold,
            CrownSway,
            Wave,
            Shine
        }

        /// <summary>
        /// Entry is a class, so the Add lambdas, the pointer callbacks and the panel list all share
        /// one instance, and List.Contains and Remove match by reference.
        /// </summary>
        private sealed class Entry
        {
            public VisualElement el;
            public Motif motif;
            public float phase;
            public bool hovered;
        }
    }
}
