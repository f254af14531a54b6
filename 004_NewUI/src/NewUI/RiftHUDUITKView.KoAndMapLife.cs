/*
 * Plays short-lived effects in a UI Toolkit panel. It draws a radial burst at a projected world
 * point, shatters a lifebar into falling shards with a "K.O!" callout, and builds tinted-web
 * layers that parallax with the map pan. It also runs randomly timed glitch overlays on the map
 * and gives metro stations a spring-like offset. Each effect is a transient VisualElement driven
 * by an experimental animation or a scheduler item, and is removed when that finishes. The web
 * textures are generated once per cache field from fixed seeds and tile seamlessly. MetroBind must
 * run before the station hover, tap and travel handlers, because they read the index, bodies and
 * hop counts it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using Random = UnityEngine.Random;

namespace NewUI
{
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
    {
        /// <summary>
        /// 受击爆发：命中点放射线，爆点 → 滞留 → 沿放射线向外散去。无位移、无环。
        /// </summary>
        public void ShowImpactBurst(Vector3 worldPos, bool won, float strength)
        {
            // Bails out before the HUD is built or when there is no root, so nothing is allocated.
            if (!built || root is null) return;
            // amp is the global amplitude times the current profile's impact amplitude; a
            // near-zero value or reduced motion skips the burst entirely.
            float amp = RiftMotionSettings.Amp * RiftMotionSettings.Current.ImpactAmplitude;
            if (amp <= 0.01f || RiftMotionSettings.Reduced) return;
            Vector2 at;
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out at)) return; // 防脱锚：没有会漂的命中点
            // Size scales with strength times amp, clamped: strength 1 at amp 1 gives 150 px,
            // strength 3 clamps to 1.8 (270 px), and weak hits never drop below 0.6 (90 px).
            float size = 150f * Mathf.Clamp(strength * amp, 0.6f, 1.8f);
            var burst = new VisualElement { pickingMode = PickingMode.Ignore };
            burst.style.position = Position.Absolute;
            burst.style.width = size; burst.style.height = size;
            // Offsets by half the size so the square is centred on the projected hit point.
            burst.style.left = at.x - size * 0.5f; burst.style.top = at.y - size * 0.5f;
            var col = won ? BurstWin : Color.white;
            const int rays = 12;
            // seed rotates the whole ray pattern per burst; progress is captured by both closures,
            // so each repaint reads the latest value the animation wrote.
            float seed = Random.value * Mathf.PI * 2f, progress = 0f;
            burst.generateVisualContent += mgc =>
            {
                var p = mgc.painter2D;
                float c = size * 0.5f;
                float inner = c * Mathf.Lerp(0.18f, 0.5f, progress); // 爆点收缩
                // At progress 0 a full-length ray spans 0.18c to 0.45c; at progress 1 it spans
                // 0.5c to c. The square root makes the outer end move out faster early on.
                float outer = c * Mathf.Lerp(0.45f, 1f, Mathf.Sqrt(progress)); // 射线飞散
                // Pass 0 strokes wide black rays and pass 1 strokes narrower coloured rays over
                // them, giving each ray an outline; both widths shrink to 40% by the end.
                for (int pass = 0; pass < 2; pass++)
                {
                    p.strokeColor = pass == 0 ? Color.black : col;
                    p.lineWidth = (pass == 0 ? 7f : 3.5f) * (1f - progress * 0.6f);
                    p.lineCap = LineCap.Round;
                    for (int i = 0; i < rays; i++)
                    {
                        // Odd rays get an extra 0.12 rad. Every third ray (f = 1) reaches the
                        // outer radius; the others stop 78% of the way from inner to outer.
                        float ang = seed + i * Mathf.PI * 2f / rays + (i % 2 == 0 ? 0f : 0.12f); // 略不均
                        float f = i % 3 == 0 ? 1f : 0.78f;
                        var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                        p.BeginPath(); p.MoveTo(new Vector2(c, c) + dir * inner);
                        p.LineTo(new Vector2(c, c) + dir * Mathf.Lerp(inner, outer, f));
                        p.Stroke();
                    }
                }
            };
            root.Add(burst);
            // Base duration is 240 ms, scaled by the profile's DurationScale and rounded: a scale
            // of 1.5 gives 360 ms.
            int durationMs = Mathf.RoundToInt(240f * RiftMotionSettings.Current.DurationScale);
            burst.experimental.animation.Start(0f, 1f, durationMs, (e, t) =>
            {
                progress = t;
                // Fully opaque until t = 0.6, then a linear fade: t = 0.8 gives 0.5 and t = 1
                // gives 0.
                e.style.opacity = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f;
                e.MarkDirtyRepaint();
            }).Ease(Easing.OutQuad).OnCompleted(() => burst.RemoveFromHierarchy());
            return;
        }

        /// <summary>
        /// Explicit interface members that hand the composition host this view's document and root.
        /// </summary>
        UIDocument IRiftHUDUITKViewCompositionHost.document => document;

        VisualElement IRiftHUDUITKViewCompositionHost.root => root;

        // ---- 生命栏"碎裂"：击破/被击破的戏剧瞬间 ----
        // 残骸纯 USS 类；位移/旋转/淡出由 UI Toolkit 动画驱动。
        private void PlayKO(RiftSide s)
        {
            // Needs a root, a side and its lifebar; any missing one skips the whole KO.
            if (root is null || s is null || s.lifebar is null) return;
            Rect wb = s.lifebar.worldBound;
            // worldBound is NaN before layout. A width of 1 px or less would yield zero-width
            // shards, so the effect is skipped.
            if (float.IsNaN(wb.width) || wb.width <= 1) return;
            // Shards are added first and the callout second, so the callout is a later child of
            // root and draws above them.
            BreakGauge(s, wb);
            SlamKO();
        }

        /// <summary>栏条碎裂：原栏淡出，9 片碎片按原长度等分，随机抛散、旋转下坠并淡出。</summary>
        private void BreakGauge(RiftSide s, Rect wb)
        {
            // The "broken" class stays until MendGauge removes it.
            s.lifebar.AddToClassList("broken"); // 栏条自身淡出
            FlashHit(s);
            // Splits the bar into nine equal shards: a 270 px bar gives 30 px pieces at wb.x + i *
            // 30.
            float w = wb.width / 9f;
            for (int i = 0; i < 9; i++)
            {
                // Colour modifiers cycle by index: none, red, ink for i % 3 = 0, 1, 2.
                string col = i % 3 == 1 ? " red" : i % 3 == 2 ? " ink" : "";
                var shard = UITK.E("rhud-shard" + col);
                shard.pickingMode = PickingMode.Ignore;
                shard.style.left = wb.x + i * w; shard.style.top = wb.y;
                shard.style.width = w; shard.style.height = wb.height;
                root.Add(shard);
                // The (i - 4) * 45 term spreads shards by position, from -180 for the leftmost to
                // +180 for the rightmost. vy is always negative, so every shard is thrown upward
                // first.
                float vx = Random.Range(-160f, RailOpenWidth) + (i - 4) * 45f, vy = Random.Range(-460f, -200f);
                float spin = Random.Range(-600f, 600f);
                int ms = Random.Range(650, 950);
                shard.experimental.animation.Start(0f, 1f, ms, (e, t) =>
                {
                    // x is elapsed seconds. The offset is ballistic, vy*x + 700x²: with vy = -300
                    // at x = 0.3 the shard is 27 px above its start and already falling back.
                    float x = t * ms / 1000f;
                    e.style.translate = new StyleTranslate(new Translate(vx * x, vy * x + 700f * x * x));
                    e.style.rotate = new StyleRotate(new Rotate(spin * x));
                    // Opacity 1 - t² fades slowly at first and quickly near the end.
                    e.style.opacity = 1f - t * t;
                }).Ease(Easing.Linear).OnCompleted(() => shard.RemoveFromHierarchy());
            }
        }

        /// <summary>K.O 唤出：挤入 → 小回弹 → 冻结并震动 → 放大淡出。</summary>
        private void SlamKO()
        {
            // Only one callout exists at a time; a still-running one is removed before the new one
            // is added.
            koCall?.RemoveFromHierarchy();
            var ko = UITK.E("rhud-ko");
            ko.pickingMode = PickingMode.Ignore;
            ko.Add(UITK.L("rhud-ko-t komik", T._("K.O") + "!"));
            root.Add(ko);
            koCall = ko;
            // 1570 ms in total, split as 180 ms squash-in, 90 ms rebound, 1100 ms shaking hold and
            // 200 ms blow-out. The completion handler clears koCall only if it still points to
            // this callout, so a newer one is kept.
            ko.experimental.animation.Start(0f, 1f, 1570, (e, t) =>
            {
                float ms = t * 1570f;
                float sclX, sclY, rot, ox = 0f, oy = 0f, a = 1f;
                if (ms < 180f) // P1 挤入：倾角由 -22° 归到 -6°，字淡入
                {
                    // Squaring p makes the squash accelerate, shrinking from 3.2x toward 0.88x.
                    float p = ms / 180f; p *= p;
                    sclX = Mathf.Lerp(3.2f, 0.88f, p); sclY = Mathf.Lerp(3.2f, 0.88f, p);
                    rot = Mathf.Lerp(-22f, -6f, p);
                    // The text reaches full opacity after 60 ms, a third of the way into phase
                    // one.
                    a = Mathf.Clamp01(ms / 60f);
                }
                else if (ms < 270f) // P2 小回弹
                {
                    float p = (ms - 180f) / 90f;
                    // The first 45 ms overshoots from 0.88 to 1.08 and the next 45 ms settles to
                    // 1.
                    sclX = sclY = p < 0.5f ? Mathf.Lerp(0.88f, 1.08f, p * 2f) : Mathf.Lerp(1.08f, 1f, (p - 0.5f) * 2f);
                    rot = -6f;
                }
                else if (ms < 1370f) // P3 冻结 + 逐帧随机震动，幅度随时间衰减
                {
                    // dr is time since the hold began. The shake amplitude starts at 4 px and
                    // reaches 0 after 450 ms, leaving the rest of the hold still.
                    float dr = ms - 180f - 90f;
                    float amp = Mathf.Clamp01(1f - dr / 450f) * 4f;
                    // A new random offset is drawn on every animation update, so the shake's
                    // frequency follows the update rate.
                    ox = Random.Range(-amp, amp); oy = Random.Range(-amp, amp);
                    sclX = sclY = 1f; rot = -6f;
                }
                else // P4 放大至 1.45 并淡出
                {
                    // o runs from 0 to 1 over the last 200 ms while the callout grows and fades
                    // out.
                    float o = (ms - 1370f) / 200f;
                    sclX = sclY = Mathf.Lerp(1f, 1.45f, o); rot = -6f; a = 1f - o;
                }
                e.style.scale = new StyleScale(new Scale(new Vector2(sclX, sclY)));
                e.style.rotate = new StyleRotate(new Rotate(rot));
                e.style.translate = new StyleTranslate(new Translate(ox, oy));
                e.style.opacity = a;
            }).Ease(Easing.Linear).OnCompleted(() => { if (koCall == ko) koCall = null; ko.RemoveFromHierarchy(); });
        }

        /// <summary>栏条复原：撤下碎裂状态。</summary>
        private static void MendGauge(RiftSide s) => s.lifebar.RemoveFromClassList("broken");

        // ---- 地图页活效果 ----
        // 着色网视差层、色差故障带、错位碎片、轨道残影。
        // 故障效果仅在设置开启、设备支持且后处理质量 > 0 时出现。

        /// <summary>异维故障特效是否开启（无设置实例时默认开启）。</summary>
        internal static bool RiftGlitchesOn => SettingsMng.Instance == null || SettingsMng.Instance.CurrentRiftGlitches;
        /// <summary>
        /// With no settings instance, both settings checks pass and only the device check can block
        /// glitches.
        /// </summary>
        private static bool MapGlitchesOn => RiftGlitchesOn
            && DimensionalTransitionManager.CapableDevice
            && (SettingsMng.Instance == null || SettingsMng.Instance.CurrentPostProcessQualityIndex > 0);

        /// <summary>在地图视口前插入远/近两层着色网与故障层。</summary>
        private void BuildMapLife()
        {
            // Inserting at the viewport's index in order far web, near web, glitch layer puts all
            // three before the viewport, with the glitch layer above both webs.
            int at = mapOverlay.IndexOf(mapViewport);
            // Each texture is cached in its own field with a fixed seed, so the pattern is the
            // same every time: the far web uses a 7x7 point grid at 0.55 strength, the near web
            // 13x13 at full strength.
            mapWebFar = MapLayer("rmap-web far", WebTexture(ref mapWebFarTex, 7, 0.55f, 61));
            mapWebNear = MapLayer("rmap-web", WebTexture(ref mapWebNearTex, 13, 1f, 17));
            mapGlitchLayer = UITK.E("rmap-glitch");
            mapGlitchLayer.pickingMode = PickingMode.Ignore;
            foreach (var l in new[] { mapWebFar, mapWebNear, mapGlitchLayer }) mapOverlay.Insert(at++, l);
        }

        /// <summary>
        /// The texture tiles at its native pixel size; with a null texture the layer carries only
        /// its USS classes.
        /// </summary>
        private static VisualElement MapLayer(string cls, Texture2D tex)
        {
            var e = UITK.E(cls);
            e.pickingMode = PickingMode.Ignore;
            if (tex != null)
            {
                e.style.backgroundImage = new StyleBackground(tex);
                e.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat));
                e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(tex.width, tex.height));
            }
            return e;
        }

        /// <summary>按地图平移量给两层着色网做视差位移。</summary>
        private void ParallaxMapLife(Vector2 t)
        {
            // The far layer moves by MAP_WEB_FAR_PARALLAX times the pan and the near layer by
            // 0.35, so the layers slide at different rates.
            Shift(mapWebFar, t * MAP_WEB_FAR_PARALLAX, 512f);
            Shift(mapWebNear, t * 0.35f, 512f);
        }

        private static void Shift(VisualElement l, Vector2 t, float tile)
        {
            if (l is null) return;
            // Wraps the offset into [-tile, 0): a pan of 600 with a 512 tile gives 88 - 512 =
            // -424, so the translation never grows without bound.
            float x = Mathf.Repeat(t.x, tile) - tile;
            float y = Mathf.Repeat(t.y, tile) - tile;
            l.style.translate = new StyleTranslate(new Translate(x, y));
        }

        private void StartMapLife()
        {
            // 停掉已排程的故障，按需重新开始
            mapGlitchItem?.Pause();
            // With glitches off, the old item stays paused and nothing new is scheduled.
            if (!MapGlitchesOn) return;
            // An immediate three-band sweep comes first, then the recurring random glitches start.
            DimensionShift();
            ScheduleNextMapGlitch();
        }

        private void StopMapLife()
        {
            // Forgets the scheduled item, clears any live bands or fragments, and drops the rail
            // ghost by resetting its index to -1.
            mapGlitchItem?.Pause();
            mapGlitchItem = null;
            mapGlitchLayer?.Clear();
            railGlitchIdx = -1;
        }

        /// <summary>保持地图异常：稀疏、短促、限范围。</summary>
        private void ScheduleNextMapGlitch()
        {
            // The rest interval in seconds is drawn from the min/max range and converted to
            // milliseconds for the scheduler.
            long delay = (long)(Random.Range(MAP_GLITCH_REST_MIN, MAP_GLITCH_REST_MAX) * 1000f);
            mapGlitchItem = mapGlitchLayer.schedule.Execute(() =>
            {
                // If the map is hidden or glitches are off when this fires, it returns without
                // rescheduling, so the chain ends until StartMapLife runs again.
                if (!mapShown || !MapGlitchesOn) return;
                // The integer Random.Range excludes 3, so each of the three effects has a
                // one-in-three chance.
                int pick = Random.Range(0, 3);
                if (pick == 0) ChromaBand(Random.Range(0.12f, 0.85f), Random.Range(14f, 40f), Random.Range(110, 190), 0.16f);
                else if (pick == 1) Fragment();
                else RailJitter();
                ScheduleNextMapGlitch();
            }).StartingIn(delay);
        }

        /// <summary>切换瞬间：三道短促、局部的色差故障带依次扫过。</summary>
        private void DimensionShift()
        {
            for (int pass = 0; pass < 3; pass++) // 三段故障带自上而下依次出现
            {
                // Each pass sits 0.3 of the height below the previous one, jittered by up to 0.06.
                float y = MAP_WEB_FAR_PARALLAX + pass * 0.3f + Random.Range(-0.06f, 0.06f);
                // Passes are staggered by pass * NEURAL_STEPS ms, so the first band appears at
                // once.
                int ms = pass * NEURAL_STEPS;
                UITK.Once(mapGlitchLayer, () => ChromaBand(y, Random.Range(24f, 44f), KO_OUT_MS, 0.28f), ms);
            }
        }

        /// <summary>一段横向成对错位：青 -x、品红 +x，到时一并移除。</summary>
        private void ChromaBand(float yFrac, float height, int ms, float alpha)
        {
            float w = mapOverlay.resolvedStyle.width, h = mapOverlay.resolvedStyle.height;
            if (!(w > 1f) || !(h > 1f)) return; // 零尺寸的门禁：此时起 band，出来的就是 0×0 幽灵
            // k converts the height fraction to pixels; d is the 8-22 px horizontal split between
            // the cyan and magenta copies.
            float k = yFrac * h, d = Random.Range(8f, 22f);
            var cyan = Band("rmap-gl-band c", k, height, alpha);
            var mag = Band("rmap-gl-band m", k + Random.Range(-6f, 6f), height, alpha);
            cyan.style.translate = new StyleTranslate(new Translate(-d, 0f));
            mag.style.translate = new StyleTranslate(new Translate(d, 0f));
            // One timer on the cyan band removes both bands together.
            UITK.Once(cyan, () => { cyan.RemoveFromHierarchy(); mag.RemoveFromHierarchy(); }, ms);
        }

        private VisualElement Band(string cls, float top, float height, float alpha)
        {
            var e = UITK.E(cls);
            e.pickingMode = PickingMode.Ignore;
            // Only top, height and opacity are set here; everything else comes from the classes.
            e.style.top = top; e.style.height = height; e.style.opacity = alpha;
            mapGlitchLayer.Add(e);
            return e;
        }

        /// <summary>随机色块碎片：出现、60ms 后横向错位、随即消失。</summary>
        private void Fragment()
        {
            float w = mapOverlay.resolvedStyle.width, h = mapOverlay.resolvedStyle.height;
            if (!(w > 1f) || !(h > 1f)) return; // 零尺寸的门禁（见 ChromaBand）
            string[] col = { "mag", "orange", "green", "cyan" };
            // One of four colour modifiers is picked uniformly.
            var f = UITK.E("rmap-gl-frag " + col[Random.Range(0, col.Length)]);
            f.pickingMode = PickingMode.Ignore;
            f.style.left = Random.Range(0.05f, 0.9f) * w;
            f.style.top = Random.Range(MAP_WEB_FAR_PARALLAX, 0.9f) * h;
            f.style.width = Random.Range(30f, RAIL_PATTERN_PX); f.style.height = Random.Range(6f, 24f);
            f.style.rotate = new StyleRotate(new Rotate(Random.Range(-35f, 35f)));
            mapGlitchLayer.Add(f);
            // The fragment jumps sideways at 60 ms and is removed at 110-170 ms, so some fragments
            // vanish just 50 ms after the jump.
            UITK.Once(f, () => f.style.translate = new StyleTranslate(new Translate(Random.Range(-14f, 14f), 0f)), 60);
            UITK.Once(f, () => f.RemoveFromHierarchy(), Random.Range(110, 170));
        }

        /// <summary>随机一条轨道短暂叠上青/品红残影，约 0.16 秒后复原。</summary>
        private void RailJitter()
        {
            if (mapRails.Count == 0) return;
            // The glitch index and the deadline are set together. PaintRailGlitch checks both, so
            // the ghost stops after 0.16 s even if a repaint comes before the 180 ms reset.
            railGlitchIdx = Random.Range(0, mapRails.Count);
            railGlitchUntil = Time.realtimeSinceStartup + 0.16f;
            railCanvas.MarkDirtyRepaint();
            UITK.Once(railCanvas, () => { railGlitchIdx = -1; railCanvas.MarkDirtyRepaint(); }, 180);
        }

        /// <summary>故障中的那一条轨道的青/品红残影。</summary>
        private void PaintRailGlitch(Painter2D p, int index, Rail r, float midX)
        {
            // Draws only for the selected rail and only before the deadline.
            if (index != railGlitchIdx || Time.realtimeSinceStartup > railGlitchUntil) return;
            // Two copies are offset in opposite directions, (-4, -2) in cyan and (+4, +2) in
            // magenta, each 2 px wider than the rail.
            var ghost = new Rail { A = r.A + new Vector2(-4f, -2f), B = r.B + new Vector2(-4f, -2f), Width = r.Width + 2f };
            var hot = new Rail { A = r.A + new Vector2(4f, 2f), B = r.B + new Vector2(4f, 2f), Width = r.Width + 2f };
            StrokeRail(p, ghost, midX - 4f, new Color(0.20f, 0.85f, 1.00f, 0.85f), ghost.Width);
            StrokeRail(p, hot, midX + 4f, new Color(0.98f, 0.07f, 0.98f, 0.85f), hot.Width);
        }

        /// <summary>着色网纹理：抖动网格点，每点连向 2–3 个环绕近邻，再画节点；
        /// 约 12% 节点为高饱和点缀。结果缓存在传入的引用里。</summary>
        private static Texture2D WebTexture(ref Texture2D cache, int density, float strength, int seed)
        {
            // Generated only once per cache field; later calls return the cached texture.
            if (cache != null) return cache;
            int n = MAP_WEB_TILE;
            var px = new Color[n * n];
            var rnd = new System.Random(seed);
            int count = density * density;
            var pts = new Vector2[count];
            float step = n / (float)density;
            // Builds a jittered grid: point i falls at a random spot inside its own step-sized
            // cell, with column i % density and row i / density.
            for (int i = 0; i < count; i++) pts[i] = new Vector2((i % density + (float)rnd.NextDouble()) * step, (i / density + (float)rnd.NextDouble()) * step);
            var cyan = new Color(0.20f, 0.45f, 1.00f);
            var ice = new Color(0.25f, 0.90f, 1.00f);
            var hot = new[] { new Color(0.98f, 0.07f, 0.98f), new Color(1.00f, 0.55f, 0.10f),
                              new Color(0.35f, 1.00f, 0.30f), new Color(0.60f, 0.30f, 1.00f) };
            for (int i = 0; i < count; i++)
            {
                // Each point draws 2 or 3 edges, to its first, second and possibly third nearest
                // neighbour.
                int edges = 2 + rnd.Next(2);
                for (int e = 0; e < edges; e++)
                {
                    int j = Nearest(pts, i, e, n);
                    if (j < 0) continue;
                    // Wrap takes the shortest displacement across tile edges, and Blend wraps
                    // pixel coordinates, so lines crossing an edge reappear on the other side and
                    // the tile stays seamless.
                    var d = Wrap(pts[j] - pts[i], n);
                    var tint = Color.Lerp(cyan, ice, (float)rnd.NextDouble());
                    Line(px, n, pts[i], pts[i] + d, tint, 0.28f * strength);
                }
            }
            for (int i = 0; i < count; i++)
            {
                // About 12% of nodes get a larger dot in a random bright colour; the rest are
                // ice-coloured.
                bool spicy = rnd.NextDouble() < 0.12;
                var c = spicy ? hot[rnd.Next(hot.Length)] : ice;
                Dot(px, n, pts[i], spicy ? 3.2f : DesktopBoardZoomMax, c, (spicy ? 0.85f : 0.6f) * strength);
            }
            // Repeat wrap mode and no mipmaps; DontSave keeps the runtime texture out of saved
            // scenes.
            cache = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.DontSave };
            cache.SetPixels(px);
            cache.Apply();
            return cache;
        }

        /// <summary>
        /// Keeps a sorted top three by wrapped squared distance. The rank is clamped to 0-2, and -1
        /// is returned when there are too few other points.
        /// </summary>
        private static int Nearest(Vector2[] pts, int i, int rank, int n)
        {
            // 取第 rank 个（0=1NN...）环绕近邻
            var best = new float[] { float.MaxValue, float.MaxValue, float.MaxValue };
            var bestIdx = new int[] { -1, -1, -1 };
            for (int j = 0; j < pts.Length; j++)
            {
                if (j == i) continue;
                float d = Wrap(pts[j] - pts[i], n).sqrMagnitude;
                for (int k = 0; k < 3; k++)
                {
                    if (d < best[k])
                    {
                        // Shifts worse entries down one slot to make room for the new closer
                        // point.
                        for (int m = 2; m > k; m--) { best[m] = best[m - 1]; bestIdx[m] = bestIdx[m - 1]; }
                        best[k] = d; bestIdx[k] = j;
                        break;
                    }
                }
            }
            return bestIdx[Mathf.Clamp(rank, 0, 2)];
        }

        private static Vector2 Wrap(Vector2 d, int n)
        {
            // Maps each axis into about ±n/2: with n = 100, dx = 70 becomes -30, because going the
            // other way is shorter.
            if (d.x > n * 0.5f) d.x -= n; else if (d.x < -n * 0.5f) d.x += n;
            if (d.y > n * 0.5f) d.y -= n; else if (d.y < -n * 0.5f) d.y += n;
            return d;
        }

        private static void Line(Color[] px, int n, Vector2 a, Vector2 b, Color c, float alpha)
        {
            float len = Vector2.Distance(a, b);
            // Uses 1.5 samples per pixel of length to avoid gaps; at least one step means a
            // zero-length line still marks its endpoint.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len * 1.5f));
            for (int s = 0; s <= steps; s++)
            {
                var p = Vector2.Lerp(a, b, s / (float)steps);
                Blend(px, n, Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), c, alpha);
            }
        }

        private static void Dot(Color[] px, int n, Vector2 at, float r, Color c, float alpha)
        {
            // Scans a square of half-width 2.5r; within r the full alpha applies, and beyond r it
            // decays as a Gaussian-like falloff of distance past r.
            int rr = Mathf.CeilToInt(r * 2.5f);
            for (int dy = -rr; dy <= rr; dy++)
                for (int dx = -rr; dx <= rr; dx++)
                {
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float falloff = d <= r ? 1f : Mathf.Exp(-(d - r) * (d - r) / (r * 1.5f));
                    Blend(px, n, Mathf.FloorToInt(at.x) + dx, Mathf.FloorToInt(at.y) + dy, c, alpha * falloff);
                }
        }

        private static void Blend(Color[] px, int n, int x, int y, Color c, float a)
        {
            // A double modulo wraps negative coordinates too: x = -1 becomes n - 1.
            x = ((x % n) + n) % n; y = ((y % n) + n) % n;
            int i = y * n + x;
            var prev = px[i];
            // A max-blend keeps the strongest alpha, and colour is c * a / outA maxed per channel.
            // On an empty pixel with a = 0.5, outA is 0.5 and the colour is exactly c.
            var outA = Mathf.Max(prev.a, a);
            px[i] = new Color(Mathf.Max(prev.r, c.r * a / Mathf.Max(outA, 0.001f)), Mathf.Max(prev.g, c.g * a / Mathf.Max(outA, 0.001f)), Mathf.Max(prev.b, c.b * a / Mathf.Max(outA, 0.001f)), outA);
        }

        // ---- 地铁路线图：惯性回弹 ----
        // 站点偏移按主题参数回弹；悬停、点击、出发与拖拽平移给站点施加冲量。

        private global::MetroMapTheme Theme => metroTheme != null ? metroTheme : (metroTheme = global::MetroMapTheme.LoadOrDefault());

        /// <summary>绑定站点节点与路网关系。</summary>
        private void MetroBind()
        {
            // Rebuilds the element-to-body map from scratch each time.
            mIndex.Clear();
            mCount = mapNodeEls.Count;
            // The body array only grows; slots beyond mCount keep stale data and are never read by
            // the loops bounded by mCount.
            if (mBodies.Length < mCount) mBodies = new MetroBody[mCount];
            int i = 0;
            mOrigin = -1;
            foreach (var kv in mapNodeEls)
            {
                var el = kv.Value;
                // A station's rest position is read from its inline left/top style values.
                Vector2 rest = new Vector2(el.style.left.value.value, el.style.top.value.value);
                mBodies[i] = new MetroBody { El = el, Rest = rest, Hops = -1 };
                mIndex[el] = i;
                // The station with the "cur" class becomes the origin; if several have it, the
                // last one wins.
                if (el.ClassListContains("cur")) mOrigin = i;
                i++;
            }
            // 路节点连通路径
            int railCount = mapRails.Count;
            // The four rail arrays are reallocated together, and only when they are too small.
            if (mRailA.Length < railCount) { mRailA = new int[railCount]; mRailB = new int[railCount]; mRailRestA = new Vector2[railCount]; mRailRestB = new Vector2[railCount]; }
            var neighbors = new List<int>[mCount];
            for (int k = 0; k < mCount; k++) neighbors[k] = new List<int>(4);
            for (int r = 0; r < railCount; r++)
            {
                var rail = mapRails[r];
                mRailRestA[r] = rail.A; mRailRestB[r] = rail.B;
                // Each rail endpoint snaps to the station whose rest point lies within 3 px. An
                // endpoint with no such station gives -1 and the rail adds no edge, and rails
                // joining a station to itself are skipped.
                mRailA[r] = Nearest(rail.A);
                mRailB[r] = Nearest(rail.B);
                if (mRailA[r] >= 0 && mRailB[r] >= 0 && mRailA[r] != mRailB[r])
                {
                    neighbors[mRailA[r]].Add(mRailB[r]);
                    neighbors[mRailB[r]].Add(mRailA[r]);
                }
            }
            mAdj = new int[mCount][];
            for (int k = 0; k < mCount; k++) mAdj[k] = neighbors[k].ToArray();
            // 自当前站广度优先求跳数
            int start = mOrigin >= 0 ? mOrigin : 0;
            // The hop count has a floor of 1, even for a single isolated station.
            mMaxHops = 1;
            if (mCount > 0)
            {
                int head = 0, tail = 0;
                // Breadth-first search over the shared s_bfs queue, starting from the origin or
                // from station 0. A neighbour is enqueued only while the queue has room, and any
                // station left unreached gets mMaxHops.
                mBodies[start].Hops = 0; s_bfs[tail++] = start;
                while (head < tail)
                {
                    int c = s_bfs[head++];
                    foreach (int nxt in mAdj[c])
                        if (mBodies[nxt].Hops < 0 && tail < s_bfs.Length)
                        {   mBodies[nxt].Hops = mBodies[c].Hops + 1;
                            mMaxHops = Mathf.Max(mMaxHops, mBodies[nxt].Hops);
                            s_bfs[tail++] = nxt; }
                }
                for (int k = 0; k < mCount; k++) if (mBodies[k].Hops < 0) mBodies[k].Hops = mMaxHops; // 孤站:视为远端
            }
            // Binding clears the selection; hover impulses come from every indexed station
            // element.
            mSelected = -1;
            foreach (var el in mIndex.Keys) el.RegisterCallback<PointerEnterEvent>(OnStationHover);
        }

        private int Nearest(Vector2 at)
        {
            // bd = 9 is a squared distance, so only a station within 3 px can match; nearer ones
            // replace it.
            int best = -1; float bd = 9f;
            for (int k = 0; k < mCount; k++)
            {
                float d = (mBodies[k].Rest - at).sqrMagnitude;
                if (d < bd) { bd = d; best = k; }
            }
            return best;
        }

        /// <summary>唤醒物理步进。</summary>
        private void MetroWake()
        {
            if (mapOverlay is null) return;
            // Resetting the last-tick time measures the next step's elapsed time from the wake,
            // not from when ticking stopped.
            mLastTick = Time.unscaledTime;
            // The 16 ms tick item is created once and only resumed on later wakes.
            if (mTick is null) mTick = mapOverlay.schedule.Execute(MetroTick).Every(16);
            else mTick.Resume();
        }

        /// <summary>拖拽平移：站点反向滞后偏移。</summary>
        private void MetroOnPan(Vector2 step)
        {
            var p = Theme.Active;
            // Does nothing when physics is off, the lag is not positive, there are no stations, or
            // the pan step is under 0.1 px.
            if (!p.Physics || p.PanLag <= 0f || mCount == 0 || step.sqrMagnitude < 0.01f) return;
            // Every station is pushed opposite to the pan, scaled by PanLag, so the network trails
            // the drag.
            for (int k = 0; k < mCount; k++) mBodies[k].Off -= step * p.PanLag;
            MetroWake();
        }

        /// <summary>站点悬停：向上的轻微冲量。</summary>
        private void OnStationHover(PointerEnterEvent e)
        {
            if (e.currentTarget is not VisualElement el || !mIndex.TryGetValue(el, out int i)) return;
            // Negative y is upward in panel space; hovering uses 35% of the tap impulse.
            Impulse(i, new Vector2(0f, -Theme.Active.TapImpulse * 0.35f), 1);
        }

        /// <summary>点击站点：选中、施加向下冲量并闪光。</summary>
        private void MetroTap(VisualElement el)
        {
            if (el is null || !mIndex.TryGetValue(el, out int i)) return;
            mSelected = i;
            // A tap pushes downward with half the tap impulse and spreads it by the theme's
            // ImpulseHops.
            Impulse(i, new Vector2(0f, Theme.Active.TapImpulse * 0.5f), Theme.Active.ImpulseHops);
            Flash(el, "rch-hit", 240);
        }

        /// <summary>出发：沿出发地 → 目的地方向给目的地施加冲量并闪光。</summary>
        private void MetroTravel(VisualElement dest)
        {
            if (dest is null || !mIndex.TryGetValue(dest, out int di)) return;
            // Without an origin station, a point 100 px to the left is used, so the push points to
            // +x.
            var origin = mOrigin >= 0 ? mBodies[mOrigin].Rest : mBodies[di].Rest - new Vector2(100f, 0f);
            // If the destination sits on the origin, normalized yields a zero vector and the
            // impulse is zero.
            var dir = (mBodies[di].Rest - origin).normalized;
            Impulse(di, dir * Theme.Active.TravelImpulse, Theme.Active.ImpulseHops);
            Flash(dest, "rch-hit", 320);
        }
    }
}
