using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace UR
{
    public class KeyboardMng : MonoBehaviour
    {
        // Static variable with access from anywhere
        public static KeyboardMng Instance;

        // Register for different keys actions
        private Dictionary<KeyCode, List<KeyboardActionClass>> registeredActions = new Dictionary<KeyCode, List<KeyboardActionClass>>();

        // The set of keys we watch for. Rebuilt only when registrations change.
        private readonly List<KeyCode> watchedKeys = new List<KeyCode>();
        private bool watchedKeysDirty = true;

        private void RebuildWatchedKeys()
        {
            watchedKeys.Clear();
            // Escape is always watched, even with nothing registered, so the layer-cancel and
            // fallback path in ExecuteHighestPriorityAction can still run.
            watchedKeys.Add(KeyCode.Escape); // always handled even with no actions (panel fallback)
            foreach (KeyValuePair<KeyCode, List<KeyboardActionClass>> kv in registeredActions)
            {
                // Lists left empty by UnregisterAction stay in the dictionary, so a key is only
                // watched while it still holds at least one action.
                if (kv.Key != KeyCode.Escape && kv.Value != null && kv.Value.Count > 0)
                    watchedKeys.Add(kv.Key);
            }
            watchedKeysDirty = false;
        }

        // The FindObjectsByType<UIDocument>() probe is cached for a short TTL.
        private UIDocument[] cachedDocs;
        private float cachedDocsTime = -1f;
        private const float DocsCacheTTL = 0.5f;

        /// <summary>
        /// Each new instance overwrites Instance, so the last one constructed is the one reached
        /// from anywhere.
        /// </summary>
        public KeyboardMng()
        {
            Instance = this;
        }

        protected void Update()
        {
            // Cheap early exit: the per-key GetKeyDown checks below only run on frames where some
            // key went down.
            if (!Input.anyKeyDown) return;
            if (watchedKeysDirty) RebuildWatchedKeys();
            for (int i = 0; i < watchedKeys.Count; i++)
            {
                KeyCode key = watchedKeys[i];
                if (!Input.GetKeyDown(key)) continue;
                ExecuteHighestPriorityAction(key);
                // Clearing the uGUI selection after Escape means a legacy input field picked
                // before the press stops counting as typing.
                if (key == KeyCode.Escape && EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Escape order: blur a focused text field, then cancel the top stacked layer, then the
        /// fallback when nothing is registered, then the highest-priority registered action.
        /// </summary>
        private void ExecuteHighestPriorityAction(KeyCode key)
        {
            // Escape on desktop first drops focus out of a text field
            // WITHOUT cancelling the stacked layer. Skipped on touch.
            if (key == KeyCode.Escape && !Views.Shell.IsTouch && Views.Shell.HasStackedLayer
                && BlurFocusedTextField())
                return;

            // Escape closes the TOP stacked layer. Checked BEFORE the unregistered-key
            // short-circuit below, so it fires even when no action is registered.
            if (key == KeyCode.Escape && Views.Shell.TryCancelTopLayer())
                return;

            // A key can map to an empty list after unregistration, so the count is checked as well
            // as the key.
            if (!registeredActions.ContainsKey(key) || registeredActions[key].Count < 1)
            {
                if (key == KeyCode.Escape) EscapeFallback(); // no modal registered
                return;
            }

            // Isolate the biggest priority and execute its invokable
            var action = registeredActions[key].OrderByDescending(kA => kA.Priority).First();


            // If we write in a input field, we probably do not want to cancel a modal
            // Except if ignoreInputFields is set to true
            if (IsWritingInInputField() && !action.IgnoreInputFields)
                return;

            action?.Actions?.Invoke();
        }

        /// <summary>Escape with no modal registered: first BLUR a focused text field.
        /// Otherwise close the top-most cancellable surface, or go HOME.</summary>
        private void EscapeFallback()
        {
            if (BlurFocusedTextField()) return;
            // The TOP open popup OUTRANKS a lower service view: the service view is
            // only cancelled when no open popup sits above it.
            int svcOrder = Services.Get<IDesktopCancel>().TopMostOrder();
            // int.MinValue means no cancellable service view is open.
            if (svcOrder != int.MinValue)
            {
                UIDocument doc = TopOpenPopupDoc();
                // The service view wins a tie with the top popup's sortingOrder (>=), and wins
                // outright when no popup is open.
                if (doc == null || svcOrder >= doc.sortingOrder)
                    if (Services.Get<IDesktopCancel>().TryCancelTopMost()) return;
            }

            // Close an open popup through its scrim, like tapping the scrim does.
            if (TryCloseTopScrimPopup()) return;

            // A visible popup keeps focus — Escape only steers once nothing popup is up.
            if (AnyModalOpen()) return;

            if (HomeScreen.Instance != null)
            {
                HomeScreen.Instance.OnHome();
            }
            else if (BattleMng.Presentation.SceneOpen || Views.Shell.RiftLive)
            {
                if (Views.Shell.SettingsLive)
                    Views.Shell.ShowSettings();
            }
        }

        // Document list for read-through checks. Cached so repeated lookups
        // are scans, not fresh FindObjectsByType calls.
        public UIDocument[] Documents { get { return Docs(); } }

        // — shared popup/scrim probe (read-through of all open .ui screens) —

        private UIDocument[] Docs()
        {
            // The cache is empty on first use and expires 0.5 s after the last lookup, timed in
            // unscaled time so it still expires while timeScale is 0. Example: fetched at 10.0,
            // reused until 10.5.
            if (cachedDocs == null || Time.unscaledTime - cachedDocsTime > DocsCacheTTL)
            {
                cachedDocs = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
                cachedDocsTime = Time.unscaledTime;
            }
            return cachedDocs;
        }

        private UIDocument TopOpenPopupDoc()
        {
            UIDocument[] all = Docs();
            UIDocument top = null;
            foreach (UIDocument d in all)
            {
                if (d == null || !d.isActiveAndEnabled) continue;
                VisualElement r = d.rootVisualElement;
                if (r == null) continue;
                // A document counts as an open popup only when its root catches clicks and is
                // displayed.
                bool open = r.pickingMode == PickingMode.Position && r.resolvedStyle.display != DisplayStyle.None;
                if (!open) continue;
                // Strictly greater, so among equal sortingOrders the first one found is kept.
                // FindObjectsByType returns them unsorted.
                if (top == null || d.sortingOrder > top.sortingOrder) top = d;
            }
            return top;
        }

        /// <summary>True while a popup screen that catches clicks (Position picking) is open.</summary>
        public bool AnyModalOpen()
        {
            return TopOpenPopupDoc() != null;
        }

        /// <summary>Seek a visible scrim in the top open popup and close it
        /// as if the player tapped it.</summary>
        private bool TryCloseTopScrimPopup()
        {
            UIDocument top = TopOpenPopupDoc();
            if (top == null) return false;
            VisualElement root = top.rootVisualElement;
            // Prefer a modal scrim (full-screen click catcher).
            VisualElement scrim = LastVisible(root, "scrim");
            if (scrim != null)
            {
                // Pooled events are disposed by the using block, which hands them back to the pool
                // after dispatch.
                using (ClickEvent ev = ClickEvent.GetPooled())
                {
                    ev.target = scrim;
                    scrim.SendEvent(ev);
                }
                return true;
            }
            // Non-modal dismiss scrim, marked with the "ic-scrim" class.
            scrim = LastVisible(root, "ic-scrim");
            if (scrim != null)
            {
                using (PointerDownEvent ev = PointerDownEvent.GetPooled())
                {
                    ev.target = scrim;
                    scrim.SendEvent(ev);
                }
                return true;
            }
            return false;
        }

        private static VisualElement LastVisible(VisualElement root, string suffix)
        {
            VisualElement found = null;
            CollectVisibleScrims(root, suffix, ref found);
            return found;
        }

        // Finds the last visible element (pre-order) with a class ending in the suffix.
        // When looking for "scrim", elements carrying the pass-through "ic-scrim" class
        // are skipped. Hidden subtrees are not searched.
        private static void CollectVisibleScrims(VisualElement ve, string suffix, ref VisualElement found)
        {
            for (int i = 0; i < ve.childCount; i++)
            {
                VisualElement c = ve[i];
                // Hidden, invisible or near-transparent elements are skipped together with their
                // whole subtree.
                if (c.resolvedStyle.display == DisplayStyle.None
                    || c.resolvedStyle.visibility == Visibility.Hidden
                    || c.resolvedStyle.opacity <= 0.01f) continue;
                bool passThrough = false;
                bool named = false;
                foreach (string cls in c.GetClasses())
                {
                    if (cls.Equals("ic-scrim")) passThrough = true;
                    if (cls.EndsWith(suffix)) named = true;
                }
                // "ic-scrim" also ends with "scrim", so it is excluded only when searching for
                // "scrim". Searching for "ic-scrim" still matches it.
                if (named && (!passThrough || !suffix.Equals("scrim"))) found = c;
                // Recursing after the assignment lets a later or deeper match overwrite found, so
                // the last visible one in pre-order wins.
                CollectVisibleScrims(c, suffix, ref found);
            }
        }

        // Adds the action to the dictionary of actions
        public void RegisterAction(KeyboardActionClass keyboardAction)
        {
            if (!registeredActions.ContainsKey(keyboardAction.Key))
                registeredActions.Add(keyboardAction.Key, new List<KeyboardActionClass>());

            // Registering the same action twice is ignored, so it never runs twice or shifts the
            // priority pick.
            if (!registeredActions[keyboardAction.Key].Contains(keyboardAction))
            {
                registeredActions[keyboardAction.Key].Add(keyboardAction);
                watchedKeysDirty = true;
            }
        }

        // Removes the action from the dictionary of actions
        public void UnregisterAction(KeyboardActionClass keyboardAction)
        {
            if (!registeredActions.ContainsKey(keyboardAction.Key))
                return;

            if (registeredActions[keyboardAction.Key].Contains(keyboardAction))
            {
                // The key's list is kept even when it becomes empty. RebuildWatchedKeys then drops
                // the key from the watch list.
                registeredActions[keyboardAction.Key].Remove(keyboardAction);
                watchedKeysDirty = true;
            }
        }

        /// <summary>
        /// Executes highest priority action on key, as if it were escape button pressed
        /// </summary>
        public void TriggerEscape()
        {
            // This goes through the same blur, layer-cancel and fallback steps as a real Escape
            // press.
            ExecuteHighestPriorityAction(KeyCode.Escape);
        }

        /// <summary>Whether the player is typing in any text field.</summary>
        public bool IsTypingInAnyField()
        {
            return IsWritingInInputField();
        }

        /// <summary>
        /// Whether a text field currently holds keyboard focus: the registered
        /// text-editing state, or a selected legacy uGUI input field.
        /// </summary>
        private bool IsWritingInInputField()
        {
            if (Services.Get<IDesktopCancel>().IsEditingText) return true;

            // Legacy uGUI field that is currently selected.
            if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null)
                return false;
            if (EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>() != null)
                return true;
            if (EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null)
                return true;

            return false;
        }

        /// <summary>
        /// Truth for LEGACY uGUI fields ONLY, no UI Toolkit Services overlay.
        /// </summary>
        public bool IsTypingInLegacyField()
        {
            if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null)
                return false;
            if (EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>() != null) return true;
            if (EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null) return true;
            return false;
        }

        /// <summary>Truth = a UI Toolkit TextField with FOCUS (field or any ancestor).</summary>
        private VisualElement FocusedTextField()
        {
            foreach (UIDocument doc in Docs())
            {
                if (doc == null || doc.rootVisualElement == null) continue;
                FocusController fc = doc.rootVisualElement.focusController;
                VisualElement fe = fc == null ? null : fc.focusedElement as VisualElement;
                // Focus can sit on an inner element of a TextField, so ancestors are checked as
                // well.
                if (fe != null && (fe is TextField || fe.GetFirstAncestorOfType<TextField>() != null))
                    return fe;
            }
            return null;
        }

        /// <summary>Blur the focused text field if there is one, WITHOUT cancelling
        /// any modal. Returns true when it consumed Escape.</summary>
        private bool BlurFocusedTextField()
        {
            VisualElement fe = FocusedTextField();
            if (fe == null) return false;
            fe.Blur();
            return true;
        }

        /// <summary>Priority of the highest-priority Escape registration, or 99 when
        /// none is registered.</summary>
        public int GetHighestEscapePriority()
        {
            // 99 is returned when no Escape action is registered.
            if (!registeredActions.ContainsKey(KeyCode.Escape) || registeredActions[KeyCode.Escape].Count <= 0)
                return 99;
            return registeredActions[KeyCode.Escape].OrderByDescending(kA => kA.Priority).First().Priority;
        }

    }
}
