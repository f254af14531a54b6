using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI {
    /// <summary>
    /// Victory / reward sprite animations (sprite sheets under
    /// Resources/UITK/Rewards): animated reward icons. Generic frame runner
    /// plus a per-reward resource set. Assets load lazily from Resources and
    /// are cached, so there is no cost until a screen shows one.
    /// Missing assets degrade silently (empty playback, no crash).
    /// </summary>
    public static class RewardAnim {
        public const float Fps = 24f;

        /// <summary>
        /// Icons are STATIC: while off, looping playback only shows frame 0.
        /// One-shot playback still runs.
        /// </summary>
        public static readonly bool IconsAnimated = false;

        public enum Kind { XP, Credits, CoinSpin, ClintzChest, ClintzCash, BattlePoints }

        const int Columns = 10, Rows = 10;
        const float PixelsPerUnit = 100f; // 200px frame / 2 world units → 1x CSS display

        static readonly Dictionary<Kind, (string path, int count)> Sheets =
            new Dictionary<Kind, (string, int)> {
                [Kind.XP] = ("UITK/Rewards/RewardXP", 72),
                [Kind.Credits] = ("UITK/Rewards/RewardCredits", 72),
                [Kind.CoinSpin] = ("UITK/Rewards/RewardCoinSpin", 70),
                [Kind.ClintzChest] = ("UITK/Rewards/RewardClintzChest", 65),
                [Kind.ClintzCash] = ("UITK/Rewards/RewardClintzCash", 72),
                [Kind.BattlePoints] = ("UITK/Rewards/RewardBattlePoints", 70),
            };

        static readonly Dictionary<Kind, Sprite[]> cache = new Dictionary<Kind, Sprite[]>();
        static readonly Dictionary<string, Sprite[]> sheetCache = new Dictionary<string, Sprite[]>();

        /// <summary>
        /// Every cached Sprite (and its sheet texture) would otherwise live
        /// until app exit, so the caches are released on scene change and on
        /// memory pressure.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HookRelease() {
            // Removing before adding keeps exactly one subscription even if this hook runs again,
            // so Release is not called twice per event.
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
            Application.lowMemory -= Release;
            Application.lowMemory += Release;
        }

        static void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene from,
            UnityEngine.SceneManagement.Scene to) => Release();

        public static void Release() {
            // Several sprites share one sheet texture. The set collects each texture once, so it
            // is unloaded once after all of its sprites are destroyed.
            var textures = new HashSet<Texture2D>();
            foreach (var frames in cache.Values) DestroyFrames(frames, textures);
            foreach (var frames in sheetCache.Values) DestroyFrames(frames, textures);
            // Both caches are cleared after their sprites are destroyed. A later Frames or Sheet
            // call then reloads from Resources and never hands back a destroyed Sprite.
            cache.Clear();
            sheetCache.Clear();
            foreach (var t in textures) Resources.UnloadAsset(t);
        }

        static void DestroyFrames(Sprite[] frames, HashSet<Texture2D> textures) {
            if (frames == null) return;
            foreach (var f in frames) {
                if (f == null) continue;
                if (f.texture != null) textures.Add(f.texture);
                UnityEngine.Object.Destroy(f);
            }
        }

        public static Sprite[] Frames(Kind k) {
            if (cache.TryGetValue(k, out var f)) return f;
            var (path, count) = Sheets[k];
            var tex = Resources.Load<Texture2D>(path);
            var list = new List<Sprite>();
            if (tex != null) {
                // Frames come from a fixed 10x10 grid and are read left to right, top to bottom.
                // Unity texture rects start at the bottom, so row 0 sits at tex.height - fh. With
                // a 2000px sheet, frame 13 is col 3, row 1, rect (600, 1600, 200, 200).
                float fw = tex.width / (float)Columns, fh = tex.height / (float)Rows;
                for (int i = 0; i < count; i++) {
                    int col = i % Columns, row = i / Columns;
                    // Pixels-per-unit scales with the frame width, so a 200px frame gets 100 and a
                    // 400px frame gets 200. Every sheet resolution then shows at the same display
                    // size.
                    list.Add(Sprite.Create(tex, new Rect(col * fw, tex.height - (row + 1) * fh, fw, fh),
                        new Vector2(0.5f, 0.5f), PixelsPerUnit * (fw / 200f)));
                }
            }
            // An empty array is cached when the texture is missing, so a missing asset is looked
            // up once and playback shows nothing.
            return cache[k] = list.ToArray();
        }

        /// <summary>Kind for a reward <c>type</c> (clintz | credit(s) | playerxp | player_xp |
        /// battlepoints | xp | characterxp | theriftxp).</summary>
        public static Kind? KindFor(string type) => (type ?? "").ToLowerInvariant() switch {
            "clintz" => UnityEngine.Random.value < 0.5f ? Kind.ClintzChest : Kind.ClintzCash,
            "credit" or "credits" => Kind.Credits,
            "playerxp" or "player_xp" or "battlepoints" => Kind.BattlePoints,
            "xp" or "characterxp" or "theriftxp" => Kind.XP,
            _ => null,
        };

        /// <summary>
        /// Credits scale with the amount: small 0.75, medium 0.95, large 1.15.
        /// Every other kind stays at 1.
        /// </summary>
        public static float ScaleFor(Kind k, double amount) => k == Kind.Credits
            ? amount >= 100 ? 1.15f : amount >= 20 ? 0.95f : 0.75f
            : 1f;

        /// <summary>Animated element for a reward type + amount (Credits scale
        /// is amount-driven). null if type unknown.</summary>
        public static VisualElement Element(string type, double amount, string cls = null,
                                            bool animate = true) {
            // Unknown or null types give null instead of an element, so callers must check.
            if (KindFor(type) is not { } kind) return null;
            var el = animate ? Element(kind, cls) : Still(kind, cls);
            float s = ScaleFor(kind, amount);
            // Scale is left unset at 1 so that any stylesheet scale still applies to non-Credits
            // kinds.
            if (!Mathf.Approximately(s, 1f))
                el.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
            return el;
        }

        /// <summary>
        /// Static <c>.rw-anim</c> element showing only frame 0, for the
        /// still-icon surfaces.
        /// </summary>
        public static VisualElement Still(Kind k, string cls = null) {
            var el = new VisualElement();
            el.AddToClassList("rw-anim");
            if (!string.IsNullOrEmpty(cls))
                foreach (var c in cls.Split(' ')) if (c.Length > 0) el.AddToClassList(c);
            el.pickingMode = PickingMode.Ignore;
            var frames = Frames(k);
            if (frames.Length > 0) el.style.backgroundImage = new StyleBackground(frames[0]);
            return el;
        }

        public static VisualElement Element(Kind k, string cls = null, bool loop = true,
                                            Action onDone = null)
            => Play(Frames(k), Fps, cls, loop, onDone);

        /// <summary>
        /// Non-square (or differently-packed) sheets: N frames in one texture,
        /// <c>cols</c> per row, laid out left→right, top→bottom.
        /// </summary>
        public static Sprite[] Sheet(string path, int cols, int rows, int count) {
            if (sheetCache.TryGetValue(path, out var f)) return f;
            var tex = Resources.Load<Texture2D>(path);
            var list = new List<Sprite>();
            if (tex != null) {
                float fw = tex.width / (float)cols, fh = tex.height / (float)rows;
                // Count is clamped to the grid, so asking for more frames than cols * rows gives
                // only cols * rows sprites and never reads past the texture.
                for (int i = 0; i < count && i < cols * rows; i++) {
                    int col = i % cols, row = i / cols;
                    list.Add(Sprite.Create(tex, new Rect(col * fw, tex.height - (row + 1) * fh, fw, fh),
                        new Vector2(0.5f, 0.5f), PixelsPerUnit));
                }
            }
            return sheetCache[path] = list.ToArray();
        }

        /// <summary>Frame runner over any pre-sliced sprite array (cached Kind frames or a Sheet()).</summary>
        public static VisualElement Play(Sprite[] frames, float fps, string cls = null,
                                         bool loop = true, Action onDone = null) {
            var el = new VisualElement();
            el.AddToClassList("rw-anim");
            if (!string.IsNullOrEmpty(cls))
                foreach (var c in cls.Split(' ')) if (c.Length > 0) el.AddToClassList(c);
            el.pickingMode = PickingMode.Ignore;
            if (frames == null || frames.Length == 0) return el;
            el.style.backgroundImage = new StyleBackground(frames[0]);

            // With static icons, looping playback stops at frame 0. One-shot playback still
            // continues below, so its onDone still fires.
            if (!IconsAnimated && loop) return el;

            // Low-end devices / reduced motion: no frame loop, but a one-shot
            // still completes after its nominal duration.
            if (!DimensionalTransitionManager.CapableDevice || !QualityTier.RichMotion) {
                if (!loop && onDone != null)
                    el.schedule.Execute(onDone).StartingIn((long)(frames.Length / fps * 1000f));
                return el;
            }

            // The next frame sits on top and fades in between ticks (crossfade).
            var next = new VisualElement();
            next.AddToClassList("rw-anim");
            next.AddToClassList("rw-anim-next");
            next.pickingMode = PickingMode.Ignore;
            next.style.opacity = 0f;
            el.Add(next);

            float t0 = -1f;
            int last = -1;
            IVisualElementScheduledItem tick = null;
            tick = el.schedule.Execute(() => {
                // The clock starts on the first tick, not at creation, so a delay before attach
                // does not skip frames.
                if (t0 < 0f) t0 = Time.realtimeSinceStartup;
                float pos = (Time.realtimeSinceStartup - t0) * fps;
                int frame = Mathf.FloorToInt(pos);
                // One-shot playback ends on reaching the last frame and leaves it showing with the
                // overlay hidden. Pausing first means onDone runs only once.
                if (!loop && frame >= frames.Length - 1) {
                    tick.Pause();
                    el.style.backgroundImage = new StyleBackground(frames[frames.Length - 1]);
                    next.style.opacity = 0f;
                    onDone?.Invoke();
                    return;
                }
                // Looping playback wraps, so at 24 fps with 72 frames, second 3.5 (pos 84) shows
                // frame 12.
                frame %= frames.Length;
                // Background images are only reassigned when the frame index changes. Between
                // changes, only the overlay opacity moves.
                if (frame != last) {
                    last = frame;
                    el.style.backgroundImage = new StyleBackground(frames[frame]);
                    next.style.backgroundImage = new StyleBackground(frames[(frame + 1) % frames.Length]);
                }
                // The overlay opacity is the fractional part of the position, so at pos 12.25 the
                // next frame is 25% visible.
                next.style.opacity = pos - Mathf.Floor(pos);
            }).Every(0);
            return el;
        }
    }
}
