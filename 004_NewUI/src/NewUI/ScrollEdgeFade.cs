using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI {
    /// <summary>
    /// Singleton that rescans all active UIDocuments once a second, attaching a fade to every
    /// ScrollView not opted out via OptOutClass.
    /// </summary>
    public sealed class ScrollEdgeFade : MonoBehaviour {
        public const string OptOutClass = "no-edge-fade";
        const string OnClass = "edge-fade";

        const float WholeShare = 1f;
        const float Falloff = 3f;
        const float WrapperShare = 0.9f;
        const int MaxDepth = 4;

        const float ScanSeconds = 1f;
        const float DocsSeconds = 5f;
        const float SettleMs = 600f;

        private static ScrollEdgeFade instance;
        UIDocument[] docs;
        float scanAt;
        float docsAt = -100f;

        // Per-scrollview state, keyed weakly: a ScrollView that leaves the tree takes its state with it.
        static readonly ConditionalWeakTable<ScrollView, ViewState> views = new ConditionalWeakTable<ScrollView, ViewState>();

        sealed class ViewState {
            public Func<IEnumerable<VisualElement>> Blocks;
            public IVisualElementScheduledItem Settle;
            public readonly HashSet<VisualElement> Faded = new HashSet<VisualElement>();
        }

        // The stamp lives on the element, not in here, so it and its styling die together.
        sealed class BlockState {
            public StyleFloat Own;
            public float Base;
            public float Written = -1f;
        }

        static readonly ConditionalWeakTable<VisualElement, BlockState> blocks = new ConditionalWeakTable<VisualElement, BlockState>();

        /// <summary>
        /// Shared scratch collections; Refresh runs on the main thread and does not re-enter, so
        /// one set is enough.
        /// </summary>
        static readonly List<VisualElement> buffer = new List<VisualElement>();
        static readonly HashSet<VisualElement> touched = new HashSet<VisualElement>();
        static readonly List<VisualElement> released = new List<VisualElement>();
        static readonly Action<ScrollView> autoAttach = AutoAttach;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Spawn() {
            if (instance != null) {
                return;
            }

            GameObject go = new GameObject("ScrollEdgeFade");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ScrollEdgeFade>();
        }

        void Update() {
            if (Time.unscaledTime < scanAt) {
                return;
            }
            scanAt = Time.unscaledTime + ScanSeconds;

            // Finding UIDocuments is a scene-wide search, so the list is refreshed only every five
            // seconds; scroll views inside are rescanned every second.
            if (docs == null || Time.unscaledTime - docsAt > DocsSeconds) {
                docs = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
                docsAt = Time.unscaledTime;
            }

            foreach (UIDocument doc in docs) {
                if (doc == null || !doc.isActiveAndEnabled) {
                    continue;
                }
                VisualElement root = doc.rootVisualElement;
                if (root != null) {
                    root.Query<ScrollView>().ForEach(autoAttach);
                }
            }
        }

        static readonly List<TimeValue> durations = new List<TimeValue>();

        static void AutoAttach(ScrollView sv) {
            // Already attached, or opted out by class; AutoAttach never re-attaches these.
            if (sv.ClassListContains(OnClass) || sv.ClassListContains(OptOutClass)) {
                return;
            }
            // A list you type in: the field you're reading must not fade with the list.
            if (sv.GetFirstAncestorOfType<TextField>() != null) {
                return;
            }
            Attach(sv);
        }

        /// <summary>
        /// Public entry for explicit attachment. blockSource replaces automatic collection of
        /// blocks; without one, the content tree is walked.
        /// </summary>
        public static void Attach(ScrollView sv, Func<IEnumerable<VisualElement>> blockSource = null) {
            if (sv == null) {
                return;
            }
            ViewState state;
            // A second Attach must not register the scroller and geometry callbacks twice.
            if (views.TryGetValue(sv, out state)) {
                // Already attached: only a new block source is taken over.
                if (blockSource != null) {
                    state.Blocks = blockSource;
                }
                return;
            }

            views.Add(sv, new ViewState { Blocks = blockSource });
            // The wash goes on now, not at the first fade.
            sv.AddToClassList(OnClass);

            // Scrolling re-evaluates at once; no settle delay is needed because layout is
            // unchanged.
            sv.verticalScroller.valueChanged += v => Refresh(sv);
            sv.horizontalScroller.valueChanged += v => Refresh(sv);
            // RefreshSoon, not Refresh: the geometry may still settle a beat after this fires,
            // so it is measured again after a delay.
            sv.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => RefreshSoon(sv));
            sv.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => RefreshSoon(sv));
            RefreshSoon(sv);
        }

        static void RefreshSoon(ScrollView sv) {
            Refresh(sv);
            ViewState state;
            if (!views.TryGetValue(sv, out state)) {
                return;
            }
            if (state.Settle == null) {
                state.Settle = sv.schedule.Execute(() => Refresh(sv));
            }
            // Each geometry change pushes the delayed refresh back by another 600ms; one scheduled
            // item per view is reused rather than stacking new ones.
            state.Settle.ExecuteLater((long)SettleMs);
        }

        // Recollect and re-evaluate everything, releasing what is no longer blocking. Idempotent.
        public static void Refresh(ScrollView sv) {
            ViewState state;
            if (sv == null || !views.TryGetValue(sv, out state)) {
                return;
            }

            bool h = sv.mode == ScrollViewMode.Horizontal;
            float viewLen = Axis(sv.contentViewport.layout, h);
            float contentLen = Axis(sv.contentContainer.layout, h);

            touched.Clear();

            // A scrollview that doesn't scroll has nothing fading.
            if (sv.panel != null && viewLen > 1f && !float.IsNaN(contentLen) && contentLen > viewLen + 1f) {
                Rect vw = sv.contentViewport.worldBound;
                float vmin = h ? vw.xMin : vw.yMin;
                float vmax = h ? vw.xMax : vw.yMax;

                buffer.Clear();
                if (state.Blocks != null) {
                    buffer.AddRange(state.Blocks());
                } else {
                    Collect(sv.contentContainer, viewLen, h, 0);
                }

                foreach (VisualElement b in buffer) {
                    if (b == null) {
                        continue;
                    }
                    Rect w = b.worldBound;
                    float bmin = h ? w.xMin : w.yMin;
                    float bmax = h ? w.xMax : w.yMax;

                    float len = bmax - bmin;
                    // Blocks at 90% of the viewport or more, or under 1px, are skipped as wrappers
                    // or empty; only smaller children fade.
                    if (len < 1f || float.IsNaN(len) || len >= viewLen * WrapperShare) {
                        continue; // a wrapper, not a block
                    }

                    float overlap = Mathf.Min(vmax, bmax) - Mathf.Max(vmin, bmin);
                    // A 0.5px tolerance absorbs subpixel rounding at the edges.
                    if (overlap >= len - 0.5f) {
                        continue; // entirely inside the viewport - done by definition
                    }

                    // Fade factor from the visible share of the block, eased and sharpened: a
                    // 100px block with 50px showing gives SmoothStep(0.5) = 0.5, then 0.5^3 =
                    // 0.125 opacity. Fully outside gives 0.
                    float k = overlap <= 0f
                        ? 0f
                        : Mathf.Pow(Mathf.SmoothStep(0f, 1f, overlap / (Mathf.Min(len, viewLen) * WholeShare)), Falloff);
                    // At 0.995 or above the block counts as fully shown and is skipped, so any
                    // earlier fade is released.
                    if (k >= 0.995f) {
                        continue; // a hair proud of the edge: not worth a write
                    }

                    Fade(b, k);
                    touched.Add(b);
                }
                buffer.Clear();
            }

            // Our fades that nothing still blocks.
            released.Clear();
            foreach (VisualElement b in state.Faded) {
                if (!touched.Contains(b)) {
                    released.Add(b);
                }
            }
            foreach (VisualElement b in released) {
                Release(b);
                state.Faded.Remove(b);
            }
            foreach (VisualElement b in touched) {
                state.Faded.Add(b);
            }
            touched.Clear();
        }

        static float Axis(Rect r, bool horizontal) {
            return horizontal ? r.width : r.height;
        }

        // A wrapper spanning most of the viewport is not a block of its own - descend so its
        // children are judged instead.
        static void Collect(VisualElement parent, float viewLen, bool horizontal, int depth) {
            foreach (VisualElement c in parent.Children()) {
                if (c.resolvedStyle.display == DisplayStyle.None || c.resolvedStyle.visibility == Visibility.Hidden) {
                    continue;
                }
                float len = Axis(c.layout, horizontal);
                if (float.IsNaN(len) || len < 1f) {
                    continue;
                }
                // Descends at most four levels; deeper or childless wide elements are kept as
                // blocks, and Refresh then drops them as wrappers.
                if (len > viewLen * WrapperShare && c.childCount > 0 && depth < MaxDepth) {
                    Collect(c, viewLen, horizontal, depth + 1);
                } else {
                    buffer.Add(c);
                }
            }
        }

        /// <summary>
        /// The base opacity is recorded on the first fade only, so repeated fades multiply the
        /// resting level, not an already faded one.
        /// </summary>
        static void Fade(VisualElement b, float k) {
            StyleFloat live = b.style.opacity;

            BlockState state;
            float target;
            if (!blocks.TryGetValue(b, out state)) {
                float Base;
                // An opacity transition may be mid-flight: the resolved value is not the resting
                // level, so the resting base is taken as full.
                if (live.keyword != StyleKeyword.Null) {
                    Base = live.value;
                } else if (OpacityTransitions(b)) {
                    Base = 1f;
                } else {
                    Base = b.resolvedStyle.opacity;
                    // A base under 0.05 leaves no state behind, so Release later finds nothing to
                    // restore.
                    if (Base < 0.05f) {
                        return; // fully-hidden already: nothing to fade, nothing to restore
                    }
                }
                state = new BlockState { Own = live, Base = Base };
                blocks.Add(b, state);
            } else if (live.keyword != StyleKeyword.Null && Mathf.Abs(live.value - state.Written) > 0.001f) {
                // Someone else wrote the inline opacity since our last write: it is the new base.
                state.Own = live;
                state.Base = live.value;
            }

            target = state.Base * k;
            // Writes that would change opacity by less than 0.005 are dropped, so small scroll
            // steps don't restyle every block.
            if (Mathf.Abs(target - state.Written) < 0.005f) {
                return;
            }
            state.Written = target;
            b.style.opacity = target;
        }

        // Whether opacity is among the properties this element transitions.
        static bool OpacityTransitions(VisualElement b) {
            durations.Clear();
            durations.AddRange(b.resolvedStyle.transitionDuration);
            if (durations.Count == 0) {
                return false;
            }
            int i = 0;
            foreach (StylePropertyName p in b.resolvedStyle.transitionProperty) {
                string name = p.ToString();
                if (name == "opacity" || name == "all") {
                    // Durations repeat across the property list, as in USS: property i takes
                    // duration i modulo the count.
                    if (durations[i % durations.Count].value > 0f) {
                        return true;
                    }
                }
                i++;
            }
            return false;
        }

        static void Release(VisualElement b) {
            BlockState state;
            if (!blocks.TryGetValue(b, out state)) {
                return;
            }
            blocks.Remove(b);

            // Restore only where the live value is still OUR last write - anything else means
            // someone else has taken the style over.
            StyleFloat live = b.style.opacity;
            // The inline value is restored only if it is still our last write; a cleared or
            // overwritten style is left alone.
            if (live.keyword == StyleKeyword.Null || Mathf.Abs(live.value - state.Written) > 0.001f) {
                return;
            }
            b.style.opacity = state.Own;
        }
    }
}
