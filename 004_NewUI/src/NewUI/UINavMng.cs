using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Keyboard and gamepad navigation of the UI Toolkit screens: arrows (or the gamepad's
    /// d-pad buttons) move the focus geometrically among the focusable elements of the front-most
    /// screen (or its declared modal), Enter / Space / the gamepad's south button click the focused
    /// element, and a ring follows the focus while navigation is under way. Registered scopes
    /// (hand cards, rift map...) get each move and submit first. Mouse or touch input ends the
    /// navigation mode.
    /// </summary>
    public class UINavMng : MonoBehaviour
    {
        /// <summary>A region navigated by its own rules (3D objects under a HUD).</summary>
        public interface INavScope
        {
            VisualElement Root { get; }
            bool HandleMove(Vector2Int dir);
            bool HandleSubmit();
            void OnScopeEnter();
            void OnScopeExit();
        }

        public static UINavMng Instance { get; private set; }
        /// <summary>Navigation by keys or gamepad is under way (the ring shows).</summary>
        public static bool NavMode { get; private set; }
        /// <summary>The last navigation input came from a gamepad.</summary>
        public static bool GamepadActive { get; private set; }
        public static bool IsModalOpen { get { Prune(); return modals.Count > 0; } }
        /// <summary>A text field has the focus: arrows and Enter belong to it.</summary>
        public static bool IsEditing
        {
            get
            {
                var f = Focused();
                return f != null && (f is TextField || f.GetFirstAncestorOfType<TextField>() != null);
            }
        }

        static readonly List<VisualElement> modals = new List<VisualElement>();
        static VisualElement ring, initial;
        static string lastKey;
        readonly List<INavScope> scopes = new List<INavScope>();
        INavScope activeScope;
        Vector3 lastMouse;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance != null) return;
            var go = new GameObject("UINavMng");
            DontDestroyOnLoad(go);
            go.AddComponent<UINavMng>();
        }

        void Awake()
        {
            Instance = this;
            lastMouse = Input.mousePosition;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void RegisterScope(INavScope scope)
        {
            if (scope != null && !scopes.Contains(scope)) scopes.Add(scope);
        }

        public void UnregisterScope(INavScope scope)
        {
            if (activeScope == scope) { activeScope = null; scope?.OnScopeExit(); }
            scopes.Remove(scope);
        }

        /// <summary>Moves stay inside the panel until it is released.</summary>
        public static void DeclareModal(VisualElement panel)
        {
            if (panel != null && !modals.Contains(panel)) modals.Add(panel);
        }

        public static void ReleaseModal(VisualElement panel) => modals.Remove(panel);

        /// <summary>The first focus of a screen just shown: the preferred element once laid out.
        /// Typing fields get it on desktop only, so no touch keyboard pops up unasked; other
        /// elements get it at once while navigating, else with the first navigation key.</summary>
        public static void FocusInitial(VisualElement preferred)
        {
            if (preferred == null) return;
            initial = preferred;
            preferred.schedule.Execute(() =>
            {
                if (preferred.panel == null || !Shown(preferred)) return;
                bool typing = preferred is TextField;
                if (typing ? UITK.TouchFirst : !NavMode) return;
                Focus(preferred);
            });
        }

        /// <summary>The preferred element, else the first focusable one of the scope.</summary>
        public static void FocusIn(VisualElement scope, VisualElement preferred)
            => FocusInitial(preferred ?? First(scope));

        /// <summary>After a scroll, a focus that left the viewport moves to the first element still
        /// seen, from the side the content came from.</summary>
        public static void KeepFocusVisible(ScrollView sv, bool towardTop)
        {
            var f = Focused();
            if (!NavMode || sv == null || f == null || !sv.contentContainer.Contains(f)) return;
            Rect view = sv.contentViewport.worldBound;
            if (view.Overlaps(f.worldBound)) return;
            VisualElement pick = null;
            foreach (var c in Focusables(sv.contentContainer))
            {
                if (!view.Overlaps(c.worldBound)) continue;
                if (pick == null || (towardTop ? c.worldBound.yMin < pick.worldBound.yMin : c.worldBound.yMax > pick.worldBound.yMax)) pick = c;
            }
            if (pick != null) Focus(pick);
        }

        /// <summary>A rebuilt list gets back the focus of the element with the same nav key.</summary>
        public void RefocusAfterRebuild()
        {
            var f = Focused();
            if (!NavMode || lastKey == null || (f != null && f.panel != null)) return;
            var root = Front();
            if (root == null) return;
            foreach (var c in Focusables(root))
                if (UITK.GetNavKey(c) == lastKey) { Focus(c); return; }
        }

        // ------------------------------------------------------------------ ring
        public static void ShowRingAtScreen(IPanel panel, Rect screenRect)
        {
            if (panel == null) return;
            var tl = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenRect.xMin, screenRect.yMax));
            var br = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenRect.xMax, screenRect.yMin));
            ShowRing(panel.visualTree, new Rect(tl, br - tl));
        }

        public static void HideRing()
        {
            ring?.RemoveFromHierarchy();
        }

        /// <summary>The screen rectangle (pixels, origin bottom-left) of an object's renderers.</summary>
        public static Rect ScreenRectOfObject(Camera cam, Component c)
        {
            if (cam == null || c == null) return default;
            var renderers = c.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                Vector2 p = cam.WorldToScreenPoint(c.transform.position);
                return new Rect(p.x - 24f, p.y - 24f, 48f, 48f);
            }
            Bounds b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                Vector2 s = cam.WorldToScreenPoint(corner);
                min = Vector2.Min(min, s); max = Vector2.Max(max, s);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        static void ShowRing(VisualElement tree, Rect r)
        {
            if (tree == null) return;
            if (ring == null)
            {
                ring = UITK.E("nav-ring");
                ring.pickingMode = PickingMode.Ignore;
                ring.style.position = Position.Absolute;
            }
            if (ring.parent != tree) tree.Add(ring);
            ring.BringToFront();
            ring.style.left = r.x - 3f; ring.style.top = r.y - 3f;
            ring.style.width = r.width + 6f; ring.style.height = r.height + 6f;
        }

        // ------------------------------------------------------------------ input
        void Update()
        {
            if (Input.GetMouseButtonDown(0) || Input.touchCount > 0 || (Input.mousePosition - lastMouse).sqrMagnitude > 4f)
            {
                lastMouse = Input.mousePosition;
                if (NavMode) { NavMode = false; GamepadActive = false; HideRing(); }
                return;
            }
            if (!Input.anyKeyDown) { FollowFocus(); return; }
            Vector2Int dir = default;
            bool pad = false;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) dir = Vector2Int.left;
            else if (Input.GetKeyDown(KeyCode.RightArrow)) dir = Vector2Int.right;
            else if (Input.GetKeyDown(KeyCode.UpArrow)) dir = Vector2Int.up;
            else if (Input.GetKeyDown(KeyCode.DownArrow)) dir = Vector2Int.down;
            bool submit = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space);
            if (Input.GetKeyDown(KeyCode.JoystickButton0)) { submit = true; pad = true; }
            if (IsEditing || (dir == default && !submit)) return;
            GamepadActive = pad;
            if (!NavMode)
            {
                NavMode = true;
                bool fresh = initial != null && initial.panel != null && Shown(initial);
                if (fresh || Focused() == null) { Focus(fresh ? initial : First(Front())); initial = null; return; }
            }
            if (dir != default) Move(dir);
            else Submit();
        }

        void Move(Vector2Int dir)
        {
            foreach (var s in scopes.ToArray())
            {
                if (s?.Root?.panel == null || IsModalOpen) continue;
                if (!s.HandleMove(dir)) continue;
                if (activeScope != s) { activeScope?.OnScopeExit(); activeScope = s; s.OnScopeEnter(); }
                return;
            }
            if (activeScope != null) { activeScope.OnScopeExit(); activeScope = null; }
            var from = Focused();
            var root = Front();
            if (root == null) return;
            if (from == null || !root.Contains(from)) { Focus(First(root)); return; }
            Vector2 o = from.worldBound.center;
            VisualElement best = null; float bestScore = float.MaxValue;
            foreach (var c in Focusables(root))
            {
                if (c == from) continue;
                Vector2 d = c.worldBound.center - o;
                // screen y grows downward here, Up is dir.y = +1
                float forward = d.x * dir.x - d.y * dir.y;
                if (forward <= 1f) continue;
                float perp = dir.x != 0 ? Mathf.Abs(d.y) : Mathf.Abs(d.x);
                float score = forward + perp * 2f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            if (best != null) Focus(best);
        }

        void Submit()
        {
            if (activeScope != null && activeScope.HandleSubmit()) return;
            var f = Focused();
            if (f == null || f.panel == null) return;
            using (var ev = ClickEvent.GetPooled())
            {
                ev.target = f;
                f.SendEvent(ev);
            }
        }

        void FollowFocus()
        {
            var f = Focused();
            if (!NavMode || activeScope != null) return;
            if (f == null || f.panel == null || !Shown(f)) { HideRing(); return; }
            ShowRing(f.panel.visualTree, f.panel.visualTree.WorldToLocal(f.worldBound));
        }

        // ------------------------------------------------------------------ tree
        static void Focus(VisualElement ve)
        {
            if (ve == null) return;
            ve.Focus();
            lastKey = UITK.GetNavKey(ve) ?? lastKey;
        }

        static VisualElement Focused()
        {
            foreach (var d in UIDocument.Live)
            {
                var f = d?.rootVisualElement?.panel?.focusController?.focusedElement as VisualElement;
                if (f != null) return f;
            }
            return null;
        }

        static void Prune() => modals.RemoveAll(m => m == null || m.panel == null || !Shown(m));

        /// <summary>The declared modal on top, else the root of the front-most shown screen that
        /// catches clicks, else the front-most shown screen.</summary>
        static VisualElement Front()
        {
            Prune();
            if (modals.Count > 0) return modals[modals.Count - 1];
            UIDocument top = null, any = null;
            foreach (var d in UIDocument.Live)
            {
                var r = d != null && d.isActiveAndEnabled ? d.rootVisualElement : null;
                if (r == null || !Shown(r)) continue;
                if (any == null || d.sortingOrder > any.sortingOrder) any = d;
                if (r.pickingMode == PickingMode.Position && (top == null || d.sortingOrder > top.sortingOrder)) top = d;
            }
            return (top ?? any)?.rootVisualElement;
        }

        static VisualElement First(VisualElement root)
        {
            VisualElement best = null;
            if (root == null) return null;
            foreach (var c in Focusables(root))
                if (best == null || c.worldBound.yMin < best.worldBound.yMin - 1f || (Mathf.Abs(c.worldBound.yMin - best.worldBound.yMin) <= 1f && c.worldBound.xMin < best.worldBound.xMin)) best = c;
            return best;
        }

        static IEnumerable<VisualElement> Focusables(VisualElement root)
        {
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var ve = stack.Pop();
                if (!Shown(ve)) continue;
                if (ve != root && ve.focusable && ve.canGrabFocus && ve.pickingMode == PickingMode.Position) yield return ve;
                for (int i = ve.childCount - 1; i >= 0; i--) stack.Push(ve[i]);
            }
        }

        static bool Shown(VisualElement ve)
            => ve.resolvedStyle.display != DisplayStyle.None && ve.resolvedStyle.visibility != Visibility.Hidden && ve.resolvedStyle.opacity > 0.01f;
    }
}
