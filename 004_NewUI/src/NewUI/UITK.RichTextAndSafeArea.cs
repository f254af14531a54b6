using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
	public static partial class UITK
	{
		#region sprites+clan art (2026-07)
		/// <summary>
		/// Overlays a greyscale copy of a randomly picked clan's "bg" sprite as the tile's first
		/// child. Nothing is added when the tile is null, no clans are loaded, or 12 random picks
		/// find no loadable sprite.
		/// </summary>
		public static void AddGreyClanArt(VisualElement tile)
		{
			if (tile == null || ClansMng.Instance == null || ClansMng.Instance.Clans == null || ClansMng.Instance.Clans.Count == 0) return;
			var cs = ClansMng.Instance.Clans;
			Sprite sp = null; string codename = null;
			// Random picks can repeat and can land on clans without art, so the loop is capped at
			// 12 tries instead of scanning the whole list.
			for (int tries = 0; tries < 12 && sp == null; tries++)
			{
				var c = cs[UnityEngine.Random.Range(0, cs.Count)]; if (c == null) continue;
				codename = c.GetCodename();
				var s = Resources.Load<Sprite>("Clans/" + codename + "/bg");
				if (s != null && s.texture != null) sp = s;
			}
			if (sp == null) return;
			Texture2D grey;
			// The greyscale texture is built once per clan codename and reused. A cached entry
			// whose texture was destroyed compares equal to null and is rebuilt.
			if (!greyClanArt.TryGetValue(codename, out grey) || grey == null)
			{
				// Width is fixed at 256 and height keeps the sprite's aspect ratio, never going
				// below 16. For example, a 512x1024 texture gives 256x512.
				int w = 256, h = Mathf.Max(16, Mathf.RoundToInt((float)w * sp.texture.height / sp.texture.width));
				var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
				var prev = RenderTexture.active;
				// The sprite texture may not be CPU-readable, so it is blitted into a temporary
				// render target and read back from there.
				Graphics.Blit(sp.texture, rt);
				RenderTexture.active = rt;
				grey = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "grey " + codename };
				grey.ReadPixels(new Rect(0, 0, w, h), 0, 0);
				// The previous active render target is restored, and the temporary one released,
				// before any pixel work.
				RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
				var px = grey.GetPixels32();
				for (int i = 0; i < px.Length; i++)
				{
					// Rec. 601 luma weights. For example, pure red (255,0,0) gives l = 76. Alpha
					// is dropped, so every output pixel is opaque.
					byte l = (byte)(0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b);
					px[i] = Color.Lerp(Color.black, Color.white, l / 255f);
				}
				// The second argument marks the texture non-readable, freeing its CPU copy once it
				// has been uploaded.
				grey.SetPixels32(px); grey.Apply(false, true);
				greyClanArt[codename] = grey;
			}
			var el = E("tile-clan-art");
			el.pickingMode = PickingMode.Ignore;
			el.style.backgroundImage = new StyleBackground(grey);
			// Inserted at index 0 so the art sits behind the tile's existing children. It ignores
			// picking so taps reach the tile.
			tile.Insert(0, el);
			tile.AddToClassList("has-clan-art");
		}
		#endregion

		#region media — gradients + sprite tokens in labels
		public static void SetGradient(VisualElement ve, string spec) => ve.style.backgroundImage = new StyleBackground(Gradient(spec));

		public static Texture2D SweepBand(string midHex) => SweepBand(Hex(midHex));
		/// <summary>
		/// A 64x1 horizontal band: fully transparent at both ends, peaking at the given colour in
		/// the middle. Cached per RGBA value under an "SW:" key.
		/// </summary>
		public static Texture2D SweepBand(Color mid)
		{
			string k = "SW:" + ColorUtility.ToHtmlStringRGBA(mid);
			if (_gradCache.TryGetValue(k, out var cached) && cached != null) return cached;
			const int W = 64;
			var a = Alpha(mid, 0f);
			var t = new Texture2D(W, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
			for (int i = 0; i < W; i++)
			{
				float u = (float)i / (W - 1);
				// A triangle ramp from 0 at u=0, to 1 at u=0.5, back to 0 at u=1. For example,
				// i=16 gives u≈0.254 and p≈0.508.
				float p = 1f - Mathf.Abs(u - 0.5f) * 2f;
				t.SetPixel(i, 0, Color.Lerp(a, mid, p));
			}
			t.Apply();
			_gradCache[k] = t;
			return t;
		}
		/// White light-sweep overlay: style once, RunSheen on demand.
		public static VisualElement AttachSheen(VisualElement host, string hex = "#ffffff26")
		{
			if (host == null) return null;
			// Excludes the host from CtaSweep, which keeps two sweep effects off the same element.
			CtaSweep.Exclude(host);
			var clip = E("sheen-clip");
			clip.pickingMode = PickingMode.Ignore;
			// The clip copies the host's corner radii after each layout, so the band is trimmed to
			// the host's rounded shape.
			clip.RegisterCallback<GeometryChangedEvent>(_ =>
			{
				var s = host.resolvedStyle;
				clip.style.borderTopLeftRadius = s.borderTopLeftRadius; clip.style.borderTopRightRadius = s.borderTopRightRadius;
				clip.style.borderBottomRightRadius = s.borderBottomRightRadius; clip.style.borderBottomLeftRadius = s.borderBottomLeftRadius;
			});
			var band = E("sheen");
			band.pickingMode = PickingMode.Ignore;
			band.style.backgroundImage = new StyleBackground(SweepBand(hex));
			clip.Add(band);
			host.Add(clip);
			return band;
		}
		public static void RunSheen(VisualElement sweep, int durationMs = 850)
		{
			if (sweep == null || sweep.panel == null) return;
			sweep.style.opacity = 0.55f;
			const int PAD = 110;
			// The animation runs 1.6 times the given duration. With the default 850 ms that is
			// 1360 ms.
			sweep.experimental.animation.Start(0f, 1f, Mathf.RoundToInt(durationMs * 1.6f), (e, v) =>
			{
				float u = v * v * (3f - 2f * v); // smoothstep for the travel
				float w = Mathf.Sin(v * Mathf.PI * 2f); // one whole period: lean → mid → lean a little the other way
				// Travel runs from -110% to +150%, a span of 260%, so the band starts and ends
				// fully off the host.
				e.style.translate = new StyleTranslate(new Translate(Length.Percent(-PAD + u * (150f + 2 * PAD)), Length.Percent(w * 6f)));
				e.style.rotate = new StyleRotate(new Rotate(new Angle(w * 5f)));
			});
		}

		public static VisualElement RichText(string classes, string text, int iconSize = 14)
		{
			var row = E("richtext"); AddClasses(row, classes);
			if (string.IsNullOrEmpty(text)) return row;
			Label Seg(string s) { var l = new Label(s) { enableRichText = true }; l.AddToClassList("rt-seg"); return l; }
			// Plain text stays a single label. Only text with sprite tags is split into words and
			// icons.
			if (!text.Contains("<sprite")) { row.Add(Seg(text)); return row; }
			// Each word becomes its own label so the row can wrap between words. Tags still open
			// from earlier words are re-opened before each word and closed after it, so a coloured
			// or sized clan name keeps its style across labels.
			void AddSeg(string s)
			{
				var tags = new List<string[]>(); // open <color>/<size>/<b>/<i> carried into each word (clan names are <color><size>)
				foreach (var word in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				{
					var sb = new System.Text.StringBuilder();
					foreach (var t in tags) sb.Append(t[1]);
					sb.Append(word);
					foreach (Match tm in _rtTagRx.Matches(word))
					{
						if (tm.Groups[1].Value == "/")
						{
							// A closing tag removes the most recent open tag of the same name. A
							// closer with no matching opener is ignored.
							for (int i = tags.Count - 1; i >= 0; i--) if (tags[i][0] == tm.Groups[2].Value) { tags.RemoveAt(i); break; }
						}
						else tags.Add(new string[] { tm.Groups[2].Value, tm.Value });
					}
					for (int i = tags.Count - 1; i >= 0; i--) sb.Append("</").Append(tags[i][0]).Append('>');
					var l = Seg(sb.ToString()); l.AddToClassList("rt-w"); row.Add(l);
				}
			}
			int pos = 0;
			foreach (Match m in _spriteRx.Matches(text))
			{
				if (m.Index > pos) AddSeg(text.Substring(pos, m.Index - pos));
				var sp = ResolveSprite(m.Groups[1].Value);
				// Sprite names that cannot be resolved are dropped silently, leaving no
				// placeholder in the row.
				if (sp != null)
				{
					var icon = E("rt-icon");
					icon.style.backgroundImage = new StyleBackground(sp);
					icon.style.width = iconSize; icon.style.height = iconSize;
					row.Add(icon);
				}
				pos = m.Index + m.Length;
			}
			if (pos < text.Length) AddSeg(text.Substring(pos));
			return row;
		}
		public static VisualElement TextOrRich(string classes, string text, int iconSize = 14)
			=> text != null && text.Contains("<sprite") ? RichText(classes, text, iconSize) : L(classes, text);
		static Sprite ResolveSprite(string name)
		{
			// The name table is built lazily on first use, from the four sprite folders plus a TMP
			// sprite asset.
			if (_spriteByName == null)
			{
				_spriteByName = new Dictionary<string, Sprite>();
				foreach (var p in new[] { "Sprite Assets/rarities", "Sprite Assets/rewards_icons", "Sprite Assets/urspriteassets", "Sprite Assets/heartfull" })
					foreach (var s in Resources.LoadAll<Sprite>(p)) _spriteByName[s.name] = s;
				AddTmpSpriteAsset("Sprite Assets/clanIconsAbilities");
			}
			_spriteByName.TryGetValue(name.Trim(), out var sp);
			return sp;
		}
		static void AddTmpSpriteAsset(string path)
		{
			var sa = Resources.Load<TMP_SpriteAsset>(path);
			var tex = sa != null ? sa.spriteSheet as Texture2D : null;
			if (tex == null) return;
			foreach (var ch in sa.spriteCharacterTable)
			{
				// Names already taken by a plain sprite win over entries in the TMP asset.
				if (ch == null || string.IsNullOrEmpty(ch.name) || _spriteByName.ContainsKey(ch.name)) continue;
				var g = ch.glyph;
				// If a character has no glyph reference, its glyph is looked up by index in the
				// glyph table.
				if (g == null)
					foreach (var tg in sa.spriteGlyphTable)
						if (tg != null && tg.index == ch.glyphIndex) { g = tg; break; }
				if (g == null) continue;
				var r = g.glyphRect;
				if (r.width <= 0 || r.height <= 0) continue;
				_spriteByName[ch.name] = Sprite.Create(tex, new Rect(r.x, r.y, r.width, r.height), new Vector2(0.5f, 0.5f));
			}
		}
		#endregion

		#region media — server-rich labels + link wiring (2026-07)
		public static VisualElement LinkedRichText(string classes, string rawServerText, int iconSize = 14)
		{
			var row = RichText(classes, BradaRio.GenerateLinksWithTag(rawServerText), iconSize);
			WireLinks(row);
			return row;
		}
		/// <summary>PointerUpLinkTag fires on the Label, so every label is made pickable to receive the taps.</summary>
		public static void WireLinks(VisualElement root)
		{
			if (root == null) return;
			root.Query<Label>().ForEach(l =>
			{
				// Labels ignore picking by default here, so they must be made pickable or link
				// taps never arrive.
				l.pickingMode = PickingMode.Position;
				l.RegisterCallback<UnityEngine.UIElements.Experimental.PointerUpLinkTagEvent>(e => OpenLinkTarget(e.linkID));
			});
		}
		public static void OpenLinkTarget(string linkID)
		{
			if (string.IsNullOrEmpty(linkID)) return;
			int c = linkID.IndexOf(':');
			// The link ID has the form "tag:id:slug". Missing parts become empty strings. For
			// example, "player:42:bob" gives tag "player", id "42" and slug "bob".
			string tag = c < 0 ? linkID : linkID.Substring(0, c), rest = c < 0 ? "" : linkID.Substring(c + 1);
			int c2 = rest.IndexOf(':');
			string id = c2 < 0 ? rest : rest.Substring(0, c2), slug = c2 < 0 ? "" : rest.Substring(c2 + 1);
			switch (tag)
			{
				case "player":
				case "card":
				case "clan":
				case "URL":
					// card taps open the game's own card-detail window; player/clan paths keep their own windows
					if (tag == "card" && int.TryParse(id, out int cid) && CardsDB.Instance != null && CardsDB.Instance.CollectionCards.ContainsKey(cid) && InfoCardView.Instance != null)
					{
						InfoCardView.Instance.ShowCardInfos(CardsDB.Instance.CollectionCards[cid]);
						break;
					}
					if (tag == "player" && int.TryParse(id, out int uid) && ProfileUITKView.Instance != null) { ProfileUITKView.Instance.Show(new Player(uid, slug)); break; }
					if (tag == "clan" && int.TryParse(id, out int ccid) && ClansMng.Instance != null && ClanPopupUITKView.Instance != null) { var cln = ClansMng.Instance.GetClan(ccid); if (cln != null) ClanPopupUITKView.Instance.ShowClan(cln); break; }
					// Strips the four characters of "URL:" and passes everything after them on,
					// colons included.
					if (tag == "URL") LinkURL.OpenMaybeSitePage(linkID.Substring(4)); // the game's own scheme
					break;
				// For forum messages, the id names the message and the slug names the subject.
				case "forummessage": LinkURL.OpenSitePage("/community/forum/?mode=viewsubject&id_subject=" + slug + "&subject_page=0&id_message=" + id + "#" + id); break;
				case "forumsubject": LinkURL.OpenSitePage("/community/forum/?mode=viewsubject&id_subject=" + id); break;
				case "spotpost": case "showcase": LinkURL.OpenSitePage("/player/?id_spot_post=" + id); break;
			}
		}
		#endregion

		#region safe-area token — device zones are NEVER app colour; the backdrop paints under the zone
		/// <summary>Handsets only (2026-08-10): tablets report no meaningful inset and a remote session's forged safeArea lies — both gated out here.</summary>
		static bool SafeAreaUsable(Rect sa)
		{
			// A safe area wider or taller than the screen, or one that is degenerate, is refused
			// entirely.
			if (sa.width <= 1f || sa.height <= 1f) return false; // refusals happen BOTH ways (tablet log: Screen=600x849 vs safeArea=600x1897)
			return sa.width <= Screen.width + 1f && sa.height <= Screen.height + 1f;
		}
		public static void GetSafeArea(VisualElement elInPanel, out float topLogical, out float bottomLogical)
		{
			topLogical = 0; bottomLogical = 0;
			if (elInPanel?.panel == null || Screen.height <= 0) return;
			float panelH = elInPanel.panel.visualTree.layout.height;
			if (panelH <= 0) return;
			float scale = panelH / Screen.height;
			Rect sa = Screen.safeArea;
			if (!SafeAreaUsable(sa)) return; // forged/absent safeArea (remote sessions, tablets): no inset, no garbage gaps
			// cap at ~25% of the panel: Screen.safeArea transiently under-reports while a keyboard animates (re-measured on every open!) → no dock, no screen-top gap either
			float cap = panelH * 0.25f;
			// Unity's safe area has its origin at the bottom-left. The top inset is therefore the
			// screen height minus the safe area's top edge, converted to panel units. For example,
			// on a 1000 px screen with sa.y=0, height 950 and a 500-unit panel, top = 25.
			topLogical = Mathf.Clamp((Screen.height - (sa.y + sa.height)) * scale, 0f, cap);
			bottomLogical = Mathf.Clamp((sa.y) * scale, 0f, cap);
		}
		/// <summary>Retire the dock inset: nav is ALWAYS [root > chrome > content].</summary>
		public static void ClearDock(VisualElement el) { /* no-op kept for call-site compatibility */ }
		static bool RailClearedAbove(VisualElement el)
		{
			for (var p = el.hierarchy.parent; p != null; p = p.hierarchy.parent)
				if (p.ClassListContains("rail-cleared")) return true;
			return false;
		}
		/// <summary>Reading-order safety: once the user takes the wheel, the settle stops fighting.</summary>
		public static void PinBottom(ScrollView sv, int settleMs = 1500, VisualElement target = null)
		{
			// Pinning stops as soon as the user presses or scrolls the wheel, or when settleMs
			// expires.
			bool released = false;
			EventCallback<PointerDownEvent> onDown = _ => released = true;
			EventCallback<WheelEvent> onWheel = _ => released = true;
			// keep pinned while the content layout grows, until the settle time runs out or the user scrolls
			EventCallback<GeometryChangedEvent> onGeom = _ => { if (!released) sv.scrollOffset = new Vector2(0, float.MaxValue); };
			sv.RegisterCallback(onDown); sv.RegisterCallback(onWheel);
			sv.contentContainer.RegisterCallback(onGeom);
			sv.scrollOffset = new Vector2(0, float.MaxValue);
			Once(sv, () => { sv.UnregisterCallback(onDown); sv.UnregisterCallback(onWheel); sv.contentContainer.UnregisterCallback(onGeom); }, settleMs);
		}
		#endregion

		#region overlay scroll arrows — visible boundary controls for mouse users (scroll arrows live at the boundary)
		public static VisualElement ScrollArrows(ScrollView sv, VisualElement host, Action onPrev, Action onNext)
		{
			var col = E("scroll-arrows");
			col.pickingMode = PickingMode.Ignore;
			col.Add(Btn("btn sm round fa scroll-arrow", "\uF077", onPrev)); // chevrons, not ▲/▼ glyphs — the mojibake class again
			col.Add(Btn("btn sm round fa scroll-arrow", "\uF078", onNext));
			col.style.display = DisplayStyle.None;
			// The arrows show as soon as the content lays out. Viewport layout then hides them
			// unless the content overflows by more than 20 px.
			sv.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => col.style.display = DisplayStyle.Flex);
			sv.contentViewport.RegisterCallback<GeometryChangedEvent>(_ =>
			{
				float over = sv.contentContainer.layout.height - sv.contentViewport.layout.height;
				col.style.display = over > 20 ? DisplayStyle.Flex : DisplayStyle.None;
			});
			host.Add(col);
			return col;
		}
		/// <summary>One step to the adjacent item edge. items are direct contentContainer children — immutable within a screen.</summary>
		public static void ScrollStep(ScrollView sv, List<VisualElement> items, int dir)
		{
			if (items == null || items.Count == 0) return;
			float cur = sv.scrollOffset.y;
			int idx = 0;
			// Finds the last item whose top is at or above the current offset, allowing 2 px of
			// tolerance. Stepping then moves one item up or down, clamped to the list.
			for (int i = 0; i < items.Count; i++) { if (ItemTop(sv, items[i]) > cur + 2f) break; idx = i; }
			int j = Mathf.Clamp(idx + dir, 0, items.Count - 1);
			sv.scrollOffset = new Vector2(0, ItemTop(sv, items[j]));
		}
		public static float ItemTop(ScrollView sv, VisualElement e) => e.ChangeCoordinatesTo(sv.contentContainer, Vector2.zero).y;
		#endregion

		#region safe-area — hairline DEVICE ZONES (documentation)

		/// <summary>Horizontal safe-area insets, logical px — for immersive apps that TAKE the full width.</summary>
		public static void GetSafeAreaSides(VisualElement elInPanel, out float leftLogical, out float rightLogical)
		{
			leftLogical = 0; rightLogical = 0;
			if (elInPanel?.panel == null || Screen.width <= 0) return;
			float panelW = elInPanel.panel.visualTree.layout.width;
			if (panelW <= 0) return;
			float scale = panelW / Screen.width;
			Rect sa = Screen.safeArea; // Left = sa.x; rotation-dependent → query on use
			if (!SafeAreaUsable(sa)) return; // forged/absent safeArea (remote sessions, tablets): no inset, no garbage gaps
			float capS = panelW * 0.25f;
			leftLogical = Mathf.Clamp(sa.x * scale, 0f, capS);
			rightLogical = Mathf.Clamp((Screen.width - (sa.x + sa.width)) * scale, 0f, capS);
		}

		/// <summary>Bottom inset (logical px) of an ABSOLUTE-positioned element: the ClearDock replacement,
		/// capped per the GetSafeArea contract.</summary>
		public static float GestureBottomInset(VisualElement elInPanel)
		{
			GetSafeArea(elInPanel, out _, out float b);
			return b; // already capped at 25% of the panel by GetSafeArea
		}

		/// <summary>Edge-margin bases for a LIST of SafeEdge inset elements (nav rows' parents) — capture RAW, apply as base+side,
		/// so a re-applied inset never stacks on top of an earlier one.</summary>
		public static float[] CaptureEdgeMargins(VisualElement[] els, SafeEdge[] edges)
		{
			// Returns null for any mismatch or unresolved element. Callers treat null as "retry
			// later".
			if (els == null || edges == null || els.Length != edges.Length) return null;
			var bases = new float[els.Length];
			for (int i = 0; i < els.Length; i++)
			{
				if (els[i] == null || els[i].panel == null) return null; // detached → caller retries
				var rs = els[i].resolvedStyle;
				// Any edge other than Left, Right or Top is treated as Bottom.
				var m = edges[i] == SafeEdge.Left ? rs.marginLeft : edges[i] == SafeEdge.Right ? rs.marginRight : edges[i] == SafeEdge.Top ? rs.marginTop : rs.marginBottom;
				if (float.IsNaN(m)) return null; // unresolved (style not flushed) → caller retries
				bases[i] = m;
			}
			return bases;
		}
		public static void ApplyEdgeInsets(VisualElement[] els, SafeEdge[] edges, float[] bases, float left, float right, float top, float bottom)
		{
			if (els == null || edges == null || bases == null) return;
			// The arrays must be the same length. In practice that means bases from
			// CaptureEdgeMargins for the same arrays.
			for (int i = 0; i < els.Length; i++)
				switch (edges[i])
				{
					case SafeEdge.Left: els[i].style.marginLeft = bases[i] + left; break;
					case SafeEdge.Right: els[i].style.marginRight = bases[i] + right; break;
					case SafeEdge.Top: els[i].style.marginTop = bases[i] + top; break;
					default: els[i].style.marginBottom = bases[i] + bottom; break;
				}
		}
		#endregion

		#region floating screen top bar — ONE backdrop bar workspace (2026-07-30)
		public static event Action OnScreenTopInsetChanged;

		/// <summary>The screen-TOP token (a ClearDock twin): tiles paint UNDER the floating top bar but their scroll viewports stop
		/// here. Changing it notifies every bound view through OnScreenTopInsetChanged.</summary>
		public static float ScreenTopInset
		{
			get => screenTopInset;
			set
			{
				// Setting an approximately equal value fires no event, which prevents reflow loops
				// when views re-apply.
				if (Mathf.Approximately(screenTopInset, value)) return;
				screenTopInset = value;
				OnScreenTopInsetChanged?.Invoke();
			}
		}

		/// <summary>The exact height the top bar plus both matching safe-area terms occupy.</summary>
		public static float ScreenTop(VisualElement elInPanel)
		{
			GetSafeArea(elInPanel, out float topSide, out _);
			// Adds the bar height, the device top inset and the extra screen-top token.
			return TopBarHeight + topSide + screenTopInset;
		}

		/// <summary>Arm-on-first-reflow screen-root application: the root's top padding follows the screen-top token.</summary>
		public static void ApplyScreenRoot(VisualElement root)
		{
			if (root == null) return;
			// a root is bound ONCE per element lifetime: the "screen-root" class marks it, so a second call never adds another handler
			if (root.ClassListContains("screen-root")) return;
			root.AddToClassList("screen-root");
			Action apply = () => root.style.paddingTop = ScreenTop(root);
			root.RegisterCallback<GeometryChangedEvent>(_ => apply());
			BindScreenTop(root, apply);
		}

		/// <summary>Bind any absolute panel's existing top reflow to the screen-top token (for explicit shields,
		/// overlays and fixed panels that are not ordinary screen roots).</summary>
		public static void BindScreenTop(VisualElement el, Action apply)
		{
			if (el == null || apply == null) return;
			OnScreenTopInsetChanged += apply;
			// Unsubscribes on detach so a detached element is never kept alive by the static
			// event.
			el.RegisterCallback<DetachFromPanelEvent>(_ => OnScreenTopInsetChanged -= apply);
			// reused screens are not re-created: re-attach → subscribe anew and re-apply, or only the first visit ever follows the token
			el.RegisterCallback<AttachToPanelEvent>(_ => { OnScreenTopInsetChanged -= apply; OnScreenTopInsetChanged += apply; apply(); });
		}
		#endregion

		#region screen content constraints (2026-09-10 — #18 per-axis root rule)
		static void LockHorizontal(ScrollView sv)
		{
			// The set guards against locking the same ScrollView twice. The entry is removed on
			// detach so a later attach can lock it again.
			if (!_lockedX.Add(sv)) return;
			sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden; // style-only: no rebuild inside the layout pass
			var reset = sv.schedule.Execute(() =>
			{
				if (Mathf.Abs(sv.scrollOffset.x) > 0.01f) sv.scrollOffset = new Vector2(0, sv.scrollOffset.y);
			});
			// The reset starts paused and runs one frame later whenever a horizontal offset
			// appears. It snaps x back to 0 outside the scroller's own callback.
			reset.Pause();
			sv.horizontalScroller.valueChanged += x => { if (x != 0f) reset.ExecuteLater(0); };
			sv.RegisterCallback<DetachFromPanelEvent>(_ => _lockedX.Remove(sv));
		}
		#endregion
	}
}
