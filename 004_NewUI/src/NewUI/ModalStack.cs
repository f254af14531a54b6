using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR;

namespace NewUI
{
	/// <summary>
	/// Keeps the UI Toolkit documents stacked: a document that opens (its root picks and is displayed) is raised over
	/// every other open document, up to <see cref="MaxOrder"/>, and set back to its own sortingOrder when it closes.
	/// </summary>
	public sealed class ModalStack : MonoBehaviour
	{
		/// <summary>
		/// Runs after the first scene loads; DontDestroyOnLoad keeps one stack through scene
		/// changes.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Boot()
		{
			var go = new GameObject("ModalStack");
			DontDestroyOnLoad(go);
			go.AddComponent<ModalStack>();
		}

		// The documents seen so far, with their own sortingOrder and their state.
		private readonly Dictionary<UIDocument, Doc> docs = new Dictionary<UIDocument, Doc>();
		private UIDocument[] found = new UIDocument[0];
		private float nextScan;
		private readonly List<UIDocument> stale = new List<UIDocument>();

		private const float MaxOrder = 8990f;
		private const float RescanSeconds = 1f;

		private void LateUpdate()
		{
			if (Time.unscaledTime >= nextScan)
			{
				// Rescans at most once a second; KeyboardMng's list is preferred over a scene
				// search.
				found = KeyboardMng.Instance != null ? KeyboardMng.Instance.Documents : FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
				nextScan = Time.unscaledTime + RescanSeconds;
				stale.Clear();
				foreach (var kv in docs)
				{
					// Destroyed documents compare equal to null and are dropped, so stale base
					// orders are not kept.
					if (kv.Key == null)
						stale.Add(kv.Key);
				}
				foreach (var d in stale)
					docs.Remove(d);
			}

			// The highest open document, at this tick's states.
			var top = 0f;
			foreach (var kv in docs)
			{
				if (kv.Value.Open && kv.Key != null && kv.Key.sortingOrder > top)
					top = kv.Key.sortingOrder;
			}

			foreach (var d in found)
			{
				if (d == null || !d.isActiveAndEnabled || d.rootVisualElement == null)
					continue;
				var root = d.rootVisualElement;
				if (!docs.TryGetValue(d, out var doc))
				{
					// The order a document has when first seen is kept as its own, to restore on
					// close.
					doc = new Doc { Base = d.sortingOrder };
					docs[d] = doc;
				}

				// A document that is shown picks and is not displayed as none.
				var open = root.pickingMode == PickingMode.Position && root.resolvedStyle.display != DisplayStyle.None;
				if (!open)
					doc.SeenClosed = true;
				// A document open when first seen is left untouched until it has been seen closed
				// once.
				if (!doc.SeenClosed || open == doc.Open)
					continue;
				doc.Open = open;
				if (open)
				{
					var want = Mathf.Max(doc.Base, top + 1f);
					// Capped at MaxOrder, so above that several open documents can share one
					// order.
					d.sortingOrder = Mathf.Min(want, MaxOrder);
					top = Mathf.Max(top, d.sortingOrder);
				}
				else
				{
					d.sortingOrder = doc.Base;
				}
			}
		}

		private sealed class Doc
		{
			public float Base;
			public bool SeenClosed;
			public bool Open;
		}
	}
}
