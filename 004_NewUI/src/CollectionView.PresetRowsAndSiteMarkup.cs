using System.Collections.Generic;
using System.Linq;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.CollectionScreen;
using UnityEngine;
using UnityEngine.UIElements;

// Collection (art gallery) screen for a site look. It builds the site's own
// `.mks-*` / `.col-site-*` toolbar markup with collection verbs: filters fold,
// view modes, statistics, refresh, options, deck toggle, rarities and more
// filters. The "My decks" presets show as `.preset` rows, and an open row gets
// a `.preset-exp` with its cards rendered in 3D.
public partial class CollectionView : View, ICollectionViewCompositionHost {
	public CollectionPresenter Presenter =>
		presenter ??= new CollectionPresenter(
			new CollectionData(this),
			new CollectionNavigation(this),
			Composition.Capabilities);

	ICollectionViewComposition Composition => composition ??= CreateComposition(UiPlatforms.Current());

	ICollectionViewComposition CreateComposition(UiPlatform p) =>
		UiCompositions.Create<ICollectionViewCompositionHost, ICollectionViewComposition>(p, this);

	void OnDestroy() {
		presenter?.Dispose();
	}

	// A "My decks" preset row: `.preset` holding a `.pr-b` body (name + by +
	// likes on line 1; clan logos + deck-format type + date on line 2; the stats
	// on the right) and, for your own presets, a delete button.
	VisualElement PresetRow(Preset p) {
		var row = UITK.E(p.ID == prExpanded ? "preset pr-row open" : "preset pr-row");
		UITK.SetNavKey(row, "preset:" + p.ID);
		var body = UITK.E("pr-b");
		// line 1: name, by, likes
		var l1 = UITK.E("pr-l1");
		l1.Add(UITK.L("pn komik pr-name", p.Name));
		l1.Add(UITK.L("pr-by", T._("by {0}", p.Player != null ? p.Player.Name : "?")));
		// the like control: heart + count
		var likeBtn = UITK.E("pr-likes pr-like-btn");
		Label heart = UITK.L(p.HasLiked ? "fas pr-heart" : "far pr-heart", "\uf004");
		Label likesV = UITK.L("pr-likes-v", p.Score.ToString());
		likeBtn.Add(heart);
		likeBtn.Add(likesV);
		likeBtn.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); });
		UITK.OnClick(likeBtn, () => {
			Svc.LikePreset(p.ID, (newScore, liked) => {
				p.SetLike(newScore, liked);
				if (heart.panel == null) return;
				heart.EnableInClassList("fas", liked);
				heart.EnableInClassList("far", !liked);
				likesV.text = p.Score.ToString();
				if (liked) UITK.LikeBurst(heart);
			});
		});
		l1.Add(likeBtn);
		body.Add(l1);
		// line 2: the deck's clans (logos), type filter, date created, stats
		// right (total characters, card star / powr / dmg sums)
		var l2 = UITK.E("pr-l2");
		var l2l = UITK.E("pr-l2-left");
		var clans = UITK.E("deck-clans pr-clans");
		var clanIDs = new System.Collections.Generic.HashSet<int>();
		if (p.ClanIDs != null && Svc.Clans != null) {
			foreach (int cid in p.ClanIDs) {
				if (cid == 0 || !clanIDs.Add(cid)) continue;
				var cl = Svc.Clans.GetClan(cid);
				if (cl == null) continue;
				var logo = Svc.Clans.GetClanSpriteLow(cl);
				if (logo == null) continue;
				var ci = UITK.E("deck-clan pr-clan");
				ci.style.backgroundImage = new StyleBackground(logo);
				clans.Add(ci);
			}
		}
		l2l.Add(clans);
		if (p.DeckFormat != null && !string.IsNullOrEmpty(p.DeckFormat.Name))
			l2l.Add(UITK.L("pr-tag", p.DeckFormat.Name));
		if (!p.IsStillCompatible)
			l2l.Add(UITK.L("pr-tag pr-tag-off", T._("Incompatible")));
		l2l.Add(UITK.L("pr-date", PresetDate(p.DateCreated)));
		l2.Add(l2l);
		var stats = UITK.E("deck-meta pr-stats");
		stats.Add(PresetStat(Resources.Load<Sprite>("UITK/CardCountIcon"), p.TotalCharacters));
		stats.Add(PresetStat(NewUI.UITK.SheetSprite("star"), p.StarSum));
		stats.Add(PresetStat(NewUI.UITK.SheetSprite("strenght_centered_icon"), p.PowerSum));
		stats.Add(PresetStat(NewUI.UITK.SheetSprite("damage_icon"), p.DamageSum));
		l2.Add(stats);
		body.Add(l2);
		row.Add(body);
		NewUI.UITK.OnClick(row, () => {
			if (prExpanded == p.ID) { prExpanded = -1; RenderPresetList(); return; }
			prExpanded = p.ID;
			if (p.CharactersData == null || p.CharactersData.Count == 0) Svc.GetPreset(p, () => RenderPresetList());
			else RenderPresetList();
		});
		// A preset of mine gets a red delete.
		if (IsMyPreset(p)) {
			var del = NewUI.UITK.Btn("btn sm red fa pr-del", "\uf00d", () => ConfirmDeletePreset(p));
			del.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); });
			row.Add(del);
		}
		return row;
	}

	// Asks for confirmation before deleting the preset.
	void ConfirmDeletePreset(Preset p) {
		Svc.Popup.Show(T._("Delete preset"), T._("Are you sure you want to delete this preset?"), () => {
			Svc.DeletePreset(p.ID, () => {
				prPresets.RemoveAll(x => x.ID == p.ID);
				prExpanded = -1;
				RenderPresetList();
			});
		});
	}

	// `.preset-exp`: the deck's characters as a `.cgrid` of realised cards + an
	// action row (copy, and a delete for your own).
	VisualElement PresetExpansion(Preset p) {
		var exp = UITK.E("preset-exp");
		if (!string.IsNullOrEmpty(p.Description)) exp.Add(UITK.L("tiny t3", p.Description));
		if (p.CharactersData != null && p.CharactersData.Count > 0) {
			bool use3D = cardPrefab != null;
			if (use3D) {
				EnsurePresetStage();
				prRtImage = new UnityEngine.UIElements.Image {
					image = prRT,
					scaleMode = ScaleMode.StretchToFill,
				};
				prRtImage.AddToClassList("prof-sc-rt");
				prRtImage.pickingMode = PickingMode.Ignore;
				exp.Add(prRtImage);
			}
			var grid = UITK.E("cgrid");
			NewUI.UITK.CardRowsOfThree(grid);
			foreach (var d in p.CharactersData) {
				int cardId = System.Convert.ToInt32(d["id"]);
				if (!Svc.Owned.ContainsKey(cardId)) continue; // skip unowned
				var card = Svc.Owned[cardId];
				int lvl = System.Convert.ToInt32(d["level"]);
				string state = d["state"].ToString();
				var cell = UITK.E("cc-sc");
				// the cell's height is driven from its layout
				NewUI.UITK.Card3D.DriveCellHeight(cell);
				if (use3D) {
					cell.AddToClassList("cc-sc-3d");
					var ch = Object.Instantiate(cardPrefab, prRoot, false).GetComponent<CollectionCardHandlerPrefab>();
					ch.SuppressInDeckEffect = true; // preview only; no in-deck effect
					ch.SetCard(new CardInCollection(card, lvl, state), false);
					foreach (var t in ch.GetComponentsInChildren<Transform>(true))
						if (t.name == "Sprite-CurrentBoost") t.gameObject.SetActive(false);
					prCards.Add(new KeyValuePair<VisualElement, CollectionCardHandlerPrefab>(cell, ch));
				} else {
					cell.Add(UITK.CardThumb(card, lvl, "card-thumb--fill"));
				}
				UITK.OnClick(cell, () => Svc.InfoCard.ShowCardInfos(card, "#infos", lvl, state, false));
				grid.Add(cell);
			}
			exp.Add(grid);
			if (use3D && prCards.Count > 0) {
				prTick = exp.schedule.Execute(PositionPresetCards3D).Every(0);
				prRtImage.schedule.Execute(() => prRtImage.MarkDirtyRepaint()).Every(0);
			}
		}
		var movesH = UITK.E("nx-actions");
		copyButton = UITK.Btn("btn sm primary", T._("Copy"), () => CopyPreset(p));
		movesH.Add(copyButton);
		if (IsMyPreset(p))
			movesH.Add(UITK.Btn("btn sm red", T._("Delete"), () => ConfirmDeletePreset(p)));
		exp.Add(movesH);
		return exp;
	}

	// Copies a preset, refusing with the missing character names when you don't
	// own all of them.
	void CopyPreset(Preset p) {
		if (p.MissingCharacters != null && p.MissingCharacters.Count > 0) {
			string names = "";
			foreach (int cid in p.MissingCharacters)
				if (Svc.Owned.ContainsKey(cid))
					names += (names.Length > 0 ? ", " : "") + Svc.Owned[cid].Name;
			Svc.Popup.Show(T._("Missing characters"), T._("You don't own: {0}", names));
			return;
		}
		if (copyingPreset) return; // already have a copy in flight - fire once
		// the name prompt is prefilled with the source preset's name
		Svc.Popup.SetNextInputRules(32, true);
		Svc.Popup.Show(T._("Name your deck"), T._("Name this copied deck"), T._("Deck name"), (name) => {
			if (copyingPreset) return;
			copyingPreset = true;
			copyButton?.SetEnabled(false);
			System.Action release = () => {
				copyingPreset = false;
				copyButton?.SetEnabled(true);
			};
			Svc.CopyPreset(p.ID, (_) => {
				release();
				if (Svc.Toast != null) Svc.Toast.ShowToast(T._("Preset copied to a new deck!"));
				else Svc.Popup.Show(T._("Success"), T._("Preset copied to a new deck!"));
			}, name, release);
		}, null, false, false, false, p.Name);
	}

	// The preset's one shared preview camera + Collection-layer root aimed at a
	// flat RT.
	void EnsurePresetStage() {
		if (prRoot == null) {
			var rootGo = new GameObject("CollectionPreset3D");
			rootGo.transform.SetParent(uitkHandlerRoot != null ? uitkHandlerRoot : transform, false);
			prRoot = rootGo.transform;
		}
		if (prCam == null) {
			var camGo = new GameObject("CollectionPresetCam");
			camGo.transform.SetParent(prRoot, false);
			camGo.transform.localPosition = new Vector3(PR_ISO_OFFSET, PR_ISO_OFFSET, 0f);
			camGo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			prCam = camGo.AddComponent<UnityEngine.Camera>();
			prCam.clearFlags = CameraClearFlags.SolidColor;
			prCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
			prCam.cullingMask = 1 << LayerMask.NameToLayer("Collection");
			prCam.fieldOfView = 60f;
			prCam.orthographic = true;
			prCam.orthographicSize = PR_WORLD_DIST * Mathf.Tan(prCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
			prCam.nearClipPlane = 0.05f;
			prCam.farClipPlane = 200f;
		}
		if (prRT == null) { prRT = NewUI.UITK.StageRT(1024, 1024); prRT.Create(); }
		prCam.enabled = true;
		NewUI.UITK.AimStage(prCam, prRT);
	}

	// Pins each card to its cell without forcing panel layout.
	void PositionPresetCards3D() {
		if (prCam == null || prRtImage == null || prRtImage.panel == null) return;
		Rect rt = prRtImage.worldBound;
		if (rt.width <= 1f || rt.height <= 1f) return;
		prCam.aspect = rt.width / rt.height;
		foreach (var kv in prCards) {
			var element = kv.Key; var ch = kv.Value;
			if (ch == null || element == null) continue;
			Rect r = element.worldBound;
			if (r.width <= 0f) continue;
			float u = (r.x + r.width * 0.5f - rt.x) / rt.width;
			float v = (r.y + r.height * 0.5f - rt.y) / rt.height;
			if (u < -0.4f || u > 1.4f || v < -0.4f || v > 1.4f) { ch.gameObject.SetActive(false); continue; }
			ch.gameObject.SetActive(true);
			var worldPos = prCam.ViewportToWorldPoint(new Vector3(u, 1f - v, PR_WORLD_DIST));
			ch.transform.position = worldPos;
			float scale = NewUI.UITK.Card3D.ScaleFor(prCam, rt, NewUI.UITK.Card3D.SlotWidth(element));
			if (scale > 0f) ch.transform.localScale = Vector3.one * scale;
			ch.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
		}
	}

	// Stops the tick, destroys the spawned cards, removes the RT image and
	// releases the camera's RT.
	void ClearPresetHandlers() {
		if (prTick != null) { prTick.Pause(); prTick = null; }
		foreach (var kv in prCards) if (kv.Value != null) Destroy(kv.Value.gameObject);
		prCards.Clear();
		if (prRtImage != null) { prRtImage.RemoveFromHierarchy(); prRtImage = null; }
		if (prCam != null) { prCam.targetTexture = null; prCam.enabled = false; }
		if (prRT != null) { prRT.Release(); Destroy(prRT); prRT = null; }
	}

	// =========================================================================
	// Site markup — the site's own page chrome (search + toolbar as collection.html's #collection-search-wrapper lines: .mks-panel, mks-sel-inp/es-icon,
	// .mks-sels, .mks-rars/.mks-seg, .mks-more), recolored by the skin's
	// collection rules.
	// =========================================================================

	VisualElement BuildSiteToolbar(VisualElement search) {
		var panel = UITK.E("alb-toolbar mks-panel col-site");
		var foldRow = UITK.E("mks-row col-site-foldrow");
		var foldLink = SiteLink("\uf0b0", T._("Filters"), null);
		siteFoldChev = UITK.L("fa mks-link-caret", "");
		foldLink.Add(siteFoldChev);
		UITK.OnClick(foldLink, () => SetSiteFiltersFolded(!siteFiltersFolded));
		foldRow.Add(foldLink);
		panel.Add(foldRow);
		var searchRow = UITK.E("mks-row mks-foldable");
		search.AddToClassList("col-site-search");
		searchRow.Add(search);
		siteSelects = UITK.E("mks-sels");
		searchRow.Add(siteSelects);
		panel.Add(searchRow);
		// Row 2: view modes on the left and the action links on the right.
		var row2 = UITK.E("mks-row mks-row2 mks-row-views");
		siteViews = UITK.E("mks-rars mks-foldable");
		row2.Add(siteViews);
		row2.Add(UITK.E("mks-grow"));
		row2.Add(SiteLink("\uf080", T._("My collection statistics"),
			() => LinkURL.OpenSitePage("/collection/stats/")));
		row2.Add(SiteLink("\uf2f9", T._("Refresh"), RefreshCollectionSite));
		var opts = SiteLink("\uf013", T._("Options"), null);
		opts.Add(UITK.L("fa mks-link-caret", "\uf0d7"));
		UITK.OnClick(opts, () => ShowSiteOptions(opts));
		row2.Add(opts);
		foreach (VisualElement l in row2.Query(className: "mks-link").ToList()) l.AddToClassList("mks-foldable");
		VisualElement deckToggleRow = BuildDeckToggle();
		row2.Add(deckToggleRow);
		panel.Add(row2);
		// The rarity filter on its own wrapped line under the action links.
		var row3 = UITK.E("mks-row mks-row2 mks-foldable");
		siteRarities = UITK.E("mks-rars");
		row3.Add(siteRarities);
		panel.Add(row3);
		// the site's "More filters" fold
		// foldable: the filters fold hides search/selects too, leaving the head
		var more = UITK.E("mks-more mks-foldable");
		var head = UITK.E("mks-more-h");
		head.Add(UITK.L("mks-more-t", T._("More filters")));
		siteMoreChev = UITK.L("fa mks-more-chev", "\uf078");
		head.Add(siteMoreChev);
		head.Add(UITK.E("mks-grow"));
		var reset = UITK.Btn("mks-reset", "<u>" + T._("Reset") + "</u>", ResetSiteFilters);
		reset.RegisterCallback<ClickEvent>(e => e.StopPropagation());
		head.Add(reset);
		UITK.OnClick(head, ToggleSiteMore);
		more.Add(head);
		siteMoreBody = UITK.E("mks-more-b");
		siteMoreBody.style.display = DisplayStyle.None;
		more.Add(siteMoreBody);
		panel.Add(more);
		// The clan selector (#clan-selector) — stock, just marked as a site select.
		var clanSelect = SiteSelect(currentClanUITK != null ? currentClanUITK.Name : "", OpenClanSelectorUITK);
		clanSelect.AddToClassList("col-site-clan");
		siteClanLbl = clanSelect.Q<Label>(className: "mks-sel-t");
		siteClanIcon = UITK.ImgIcon("col-site-clan-img",
			currentClanUITK != null ? Svc.Clans.GetClanSpriteLow(currentClanUITK) : null);
		clanSelect.Insert(0, siteClanIcon);
		RenderSiteToolbar();
		siteToolbarPanel = panel;
		Composition.ArrangeSiteToolbar(new CollectionSiteToolbar {
			Panel = panel,
			FoldRow = foldRow,
			SearchRow = searchRow,
			Selects = siteSelects,
			ViewsRow = row2,
			DeckToggle = deckToggleRow,
			RarityRow = row3,
			More = more,
			MoreHead = head,
			ClanSelect = clanSelect,
			OpenFilterSheet = OpenFiltersUITK,
		});
		SetSiteFiltersFolded(siteFiltersFolded);
		// On touch-first, non-phone layouts the panel gets a tight class while
		// it is narrower than SiteTightWidth.
		if (UITK.TouchFirst && !UITK.PhoneLayout) {
			panel.RegisterCallback<GeometryChangedEvent>(e => panel.EnableInClassList("col-site--tight", e.newRect.width < SiteTightWidth));
		}
		return panel;
	}

	// The site's compact state: folding hides every foldable row of the panel,
	// leaving only the Filters link row; the caret shows the state.
	void SetSiteFiltersFolded(bool folded) {
		siteFiltersFolded = folded;
		if (siteToolbarPanel != null)
			siteToolbarPanel.EnableInClassList("col-site--folded", folded);
		if (siteFoldChev != null)
			siteFoldChev.text = folded ? "\uf0d7" : "\uf0d8";
	}

	// .mks-sel: static text + chevron (the native-select disguise)
	static VisualElement SiteSelect(string text, System.Action onOpen) {
		var sel = UITK.E("mks-sel");
		sel.Add(UITK.L("mks-sel-t", text));
		sel.Add(UITK.L("fa mks-sel-chev", "\uf078"));
		UITK.OnClick(sel, onOpen);
		return sel;
	}
	// .mks-link: icon + text link (options strip links)
	static VisualElement SiteLink(string glyph, string text, System.Action onClick) {
		var a = UITK.E("mks-link");
		a.Add(UITK.L("", glyph));
		a.Add(UITK.L("", text));
		if (onClick != null) UITK.OnClick(a, onClick);
		return a;
	}
	// .mks-rar / .mks-seg: rarity chip / segmented-filter button
	static VisualElement Chip(string text, string count, string swatch, bool on, System.Action pick) {
		var c = UITK.E(on ? "mks-rar on" : "mks-rar");
		if (swatch != null) c.Add(UITK.E("mks-sw " + swatch));
		c.Add(UITK.L("", text));
		if (!string.IsNullOrEmpty(count)) c.Add(UITK.L("", count));
		UITK.OnClick(c, pick);
		return c;
	}
	static VisualElement Seg(string glyph, string text, bool on, System.Action pick) {
		var b = UITK.E(on ? "mks-seg-b on" : "mks-seg-b");
		b.Add(UITK.L("", glyph));
		b.Add(UITK.L("", text));
		UITK.OnClick(b, pick);
		return b;
	}

	// The gallery's own ownership counts: owned cards per rarity over total,
	// from the same Svc.Owned data the grid filters against.
	void CountCollection(out int owned, out int total, Dictionary<RarityConfig.RARITIES, (int o, int t)> byRarity) {
		owned = 0; total = 0;
		if (!Svc.OwnedReady) return;
		foreach (var kv in Svc.Owned) {
			var co = kv.Value;
			if (co == null) continue;
			bool own = co.CollectionData != null && co.CollectionData.TotalOwned > 0;
			total++;
			if (own) owned++;
			byRarity.TryGetValue(co.Rarity, out var cur);
			byRarity[co.Rarity] = (cur.o + (own ? 1 : 0), cur.t + 1);
		}
	}
}
