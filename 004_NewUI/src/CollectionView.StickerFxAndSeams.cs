/*
 * Runs the collection screen's drag-to-reorder showcase grid, lazy sticker image loading, animated
 * sticker effects, remote image loading, screen enable and disable, and initial deck selection. A
 * showcase drag moves the dragged cell in the grid's child order as it passes over other cells,
 * keeps it visually under the pointer with a translate, and on commit reads the child order back
 * into showcaseItems and sends the new indexes. Sticker cells wait in stkPending until they come
 * near the scroll viewport, then load through a hidden UGUI Image whose sprite is copied into the
 * cell's background. Unlocked stickers with a shader get a RenderTexture redrawn by one shared 33
 * ms tick, with cached material copies that are destroyed when the last effect is dropped. Nested
 * adapters and the static Svc facade route every call to the game's singletons and handlers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR.Game.Screens;
using Image = UnityEngine.UI.Image;

public partial class CollectionView : View, ICollectionViewCompositionHost
{
    /// <summary>
    /// Puts the dragged cell under the pointer as translate = pointer − grab offset − layout
    /// origin; for example pointer (300,200), grab (20,10) and origin (240,180) give a translate of
    /// (40,10). It does nothing when no drag is active or the grid or cell position fails the
    /// Finite check.
    /// </summary>
    private void UpdateShowcaseDragTranslate()
    {
        if (scDragCell == null) return;
        Rect gb = showcaseGridEl != null ? showcaseGridEl.worldBound : default;
        if (!Finite(gb.x) || !Finite(scDragCell.layout.x)) return;
        Vector2 origin = ShowcaseCellLayoutOrigin(scDragCell);
        Vector2 t = scDragPointer - scDragGrab - origin;
        scDragCell.style.translate = new StyleTranslate(new Translate(t.x, t.y));
    }

    /// <summary>
    /// Hit-tests the pointer against each other showcase cell and moves the dragged element in the
    /// grid's child order to the first hit's slot. Only children whose userData is an int take
    /// part, and only the first hit is handled.
    /// </summary>
    private void ReflowShowcaseDuringDrag(VisualElement dragged, Vector2 pointer)
    {
        if (showcaseGridEl == null) return;
        int myIndex = showcaseGridEl.IndexOf(dragged);
        for (int i = 0; i < showcaseGridEl.childCount; i++)
        {
            VisualElement other = showcaseGridEl[i];
            if (other == dragged || !(other.userData is int)) continue;
            // Layout coordinates are relative to the grid, so the grid's world position is added
            // to get a world rectangle comparable with the world-space pointer.
            Rect ob = new Rect(showcaseGridEl.worldBound.position + new Vector2(other.layout.x, other.layout.y), other.layout.size);
            if (!ob.Contains(pointer)) continue;
            if (i == myIndex) return;
            // Moving forward, the elements from myIndex+1 through i are collected first, because
            // PlaceBehind changes indices. With [A,D,B,C] and D dragged from 1 to 3, B then C are
            // placed behind D, which gives [A,B,C,D].
            if (i > myIndex)
            {
                List<VisualElement> between = new List<VisualElement>();
                for (int j = myIndex + 1; j <= i; j++) between.Add(showcaseGridEl[j]);
                foreach (VisualElement e in between) e.PlaceBehind(dragged);
            }
            else
            {
                // Moving backward, the range i..myIndex−1 is placed just after the dragged
                // element, in reverse. With [A,B,C,D] and D dragged to 1, C then B are placed in
                // front of D, which gives [A,D,B,C].
                List<VisualElement> between = new List<VisualElement>();
                for (int j = i; j < myIndex; j++) between.Add(showcaseGridEl[j]);
                for (int j = between.Count - 1; j >= 0; j--) between[j].PlaceInFront(dragged);
            }
            // The reorder changes the cell's layout origin, so the translate is recomputed to keep
            // the cell under the pointer.
            UpdateShowcaseDragTranslate();
            return;
        }
    }

    /// <summary>
    /// Turns the grid's current child order into the new showcaseItems order. Each child's int
    /// userData is read as an index into the old list, Index is renumbered 0..n−1, the grid is
    /// rebuilt and the indexes are sent with a no-op callback.
    /// </summary>
    private void CommitShowcaseOrder()
    {
        if (showcaseGridEl == null) return;
        List<ShowcaseItem> ordered = new List<ShowcaseItem>();
        for (int i = 0; i < showcaseGridEl.childCount; i++)
        {
            object ud = showcaseGridEl[i].userData;
            if (ud is int idx && idx >= 0 && idx < showcaseItems.Count) ordered.Add(showcaseItems[idx]);
        }
        // Fewer mapped children than items means an index was missing or out of range; the grid is
        // rebuilt from the unchanged list and nothing is sent.
        if (ordered.Count != showcaseItems.Count) { BuildShowcaseGrid(); return; }
        showcaseItems = ordered;
        for (int i = 0; i < showcaseItems.Count; i++) showcaseItems[i].Index = i;
        BuildShowcaseGrid();
        Svc.SetShowcaseIndexes(showcaseItems, () => { });
    }

    /// <summary>
    /// Starts image loads for pending sticker cells that lie within one viewport height above or
    /// below the viewport. With a viewport yMin of 100 and height 500, cells overlapping −400 to
    /// 1100 load. The list is walked backwards so RemoveAt does not skip entries.
    /// </summary>
    private void LoadVisibleStickers()
    {
        if (stkScroll == null || stkPending.Count == 0) return;
        Rect view = stkScroll.contentViewport.worldBound;
        // A viewport of 1 pixel or less is taken as not laid out yet, and nothing is loaded.
        if (view.height <= 1f) return;
        float bandLo = view.yMin - view.height * 1.0f;
        float bandHi = view.yMax + view.height * 1.0f;
        int rank = 0;
        for (int i = stkPending.Count - 1; i >= 0; i--)
        {
            StkPending p = stkPending[i];
            // A cell that has left the panel is dropped from the queue without loading.
            if (p.Cell.panel == null) { stkPending.RemoveAt(i); continue; }
            Rect wb = p.Cell.worldBound;
            // Cells with no height yet have not been laid out; they stay queued for a later call.
            if (wb.height <= 0f) continue;
            if (wb.yMax < bandLo || wb.yMin > bandHi) continue;
            stkPending.RemoveAt(i);
            VisualElement cell = p.Cell;
            // Staggers the reveal in 30 ms steps by load order: rank 0..11 gives 0–330 ms, and the
            // 13th loaded cell starts again at 0.
            int delay = 30 * (rank++ % 12);
            LoadStickerImgUITK(p.Sticker, p.Img, false, () => cell.schedule.Execute(() => cell.RemoveFromClassList("stk--pre")).StartingIn(delay));
            // Removes "stk--pre" after 2000 ms whatever happens, because LoadStickerImgUITK
            // returns early without calling loaded when there is no URL or handler root.
            cell.schedule.Execute(() => cell.RemoveFromClassList("stk--pre")).StartingIn(2000);
        }
    }

    /// <summary>
    /// Loads a sticker picture into a hidden UGUI Image created under uitkHandlerRoot, then copies
    /// the sprite into the element's background. loaded runs in the callback even when no sprite
    /// arrived, and the helper GameObject is destroyed there too.
    /// </summary>
    private void LoadStickerImgUITK(Sticker sk, VisualElement ve, bool priority = false, System.Action loaded = null)
    {
        if (sk == null || string.IsNullOrEmpty(sk.PictureURL) || uitkHandlerRoot == null) return;
        GameObject go = new GameObject("imgloader", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(uitkHandlerRoot, false);
        Image img = go.GetComponent<Image>();
        img.enabled = false;
        ImageAPI.LoadStickerImg(gameObject, sk.PictureURL, img, sk.ID, () =>
        {
            if (img != null && img.sprite != null && ve != null)
            {
                ve.style.backgroundImage = new StyleBackground(img.sprite);
                // For unlocked stickers, AddStickerFx replaces this background with an animated
                // RenderTexture.
                if (sk.Unlocked) AddStickerFx(ve, img.sprite.texture, sk.ShaderID);
            }
            loaded?.Invoke();
            if (go != null) Destroy(go);
        }, priority);
    }

    /// <summary>
    /// Gives a sticker element a shader effect: shaderId indexes CommonAssets.stickerMaterials, and
    /// 0 or less means no effect. One material copy per shaderId is cached in stickerFxMats and
    /// shared by every sticker using that shader. Each sticker gets its own RenderTexture,
    /// registered in stickerFx for the shared tick.
    /// </summary>
    private void AddStickerFx(VisualElement ve, Texture2D src, int shaderId)
    {
        if (shaderId <= 0 || src == null || ve.panel == null || uiRoot == null) return;
        Material[] mats = Svc.CommonAssets != null ? Svc.CommonAssets.stickerMaterials : null;
        if (mats == null || shaderId >= mats.Length || mats[shaderId] == null) return;
        if (!stickerFxMats.TryGetValue(shaderId, out Material mat) || mat == null)
        {
            // Copying keeps the asset material unchanged when _Show_Back is zeroed on the cached
            // copy.
            mat = new Material(mats[shaderId]) { hideFlags = HideFlags.HideAndDontSave };
            if (mat.HasProperty("_Show_Back")) mat.SetFloat("_Show_Back", 0f);
            stickerFxMats[shaderId] = mat;
        }
        // Landscape keeps width STICKER_FX_SIZE and height round(192/ar). A 400×200 source (ar 2)
        // gives height 96, and a 200×400 source (ar 0.5) gives width 96 with height
        // STICKER_FX_SIZE. Max(1, …) keeps each side at least 1.
        float ar = src.height > 0 ? (float)src.width / src.height : 1f;
        int w = ar >= 1f ? STICKER_FX_SIZE : Mathf.Max(1, Mathf.RoundToInt(192f * ar));
        int h = ar >= 1f ? Mathf.Max(1, Mathf.RoundToInt(192f / ar)) : STICKER_FX_SIZE;
        RenderTexture rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "StickerFx" };
        rt.Create();
        StickerFx fx = new StickerFx { Ve = ve, Src = src, Mat = mat, Rt = rt };
        stickerFx.Add(fx);
        // One draw right away so the background has content before the first tick.
        DrawStickerFx(fx);
        ve.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
        // Detaching the element drops its effect and frees the RenderTexture.
        ve.RegisterCallback<DetachFromPanelEvent>(_ => DropStickerFx(fx));
        // A single repeating 33 ms schedule serves all effects; it is created only when none is
        // running, and DropStickerFx clears it when the list empties.
        if (stickerFxTick == null)
            stickerFxTick = uiRoot.schedule.Execute(TickStickerFx).Every(33);
    }

    /// <summary>
    /// Clears the RenderTexture to transparent and blits the source through the material, then
    /// restores the previously active RenderTexture so other rendering is not left targeting this
    /// one.
    /// </summary>
    private static void DrawStickerFx(StickerFx fx)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = fx.Rt;
        GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
        Graphics.Blit(fx.Src, fx.Rt, fx.Mat);
        RenderTexture.active = prev;
    }

    /// <summary>
    /// Redraws every effect whose element is still attached, vertically overlaps the panel's visual
    /// tree and is displayed. The loop runs backwards because DropStickerFx removes entries.
    /// </summary>
    private void TickStickerFx()
    {
        for (int i = stickerFx.Count - 1; i >= 0; i--)
        {
            StickerFx fx = stickerFx[i];
            if (fx.Ve == null || fx.Ve.panel == null || fx.Src == null) { DropStickerFx(fx); continue; }
            Rect wb = fx.Ve.worldBound;
            Rect vt = fx.Ve.panel.visualTree.worldBound;
            if (wb.yMax < vt.yMin || wb.yMin > vt.yMax) continue;
            if (fx.Ve.resolvedStyle.display == DisplayStyle.None) continue;
            DrawStickerFx(fx);
        }
    }

    /// <summary>
    /// Frees one effect. Remove returning false makes a second call for the same effect, from the
    /// detach callback or from the tick, do nothing. When the last effect goes, the tick stops and
    /// the cached materials are destroyed, so the next AddStickerFx builds fresh copies.
    /// </summary>
    private void DropStickerFx(StickerFx fx)
    {
        if (!stickerFx.Remove(fx)) return;
        if (fx.Rt != null) { fx.Rt.Release(); Destroy(fx.Rt); }
        if (stickerFx.Count > 0) return;
        stickerFxTick?.Pause();
        stickerFxTick = null;
        foreach (Material m in stickerFxMats.Values) { if (m != null) Destroy(m); }
        stickerFxMats.Clear();
    }

    /// <summary>
    /// Same hidden-Image carrier pattern as LoadStickerImgUITK for any URL, without effects or a
    /// completion callback.
    /// </summary>
    private void LoadRemoteImg(string url, VisualElement ve)
    {
        if (string.IsNullOrEmpty(url) || uitkHandlerRoot == null) return;
        GameObject go = new GameObject("imgloader", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(uitkHandlerRoot, false);
        Image img = go.GetComponent<Image>();
        img.enabled = false;
        ImageAPI.LoadImage(gameObject, url, img, () =>
        {
            if (img != null && img.sprite != null && ve != null) ve.style.backgroundImage = new StyleBackground(img.sprite);
            if (go != null) Destroy(go);
        }, true, false);
    }

    /// <summary>
    /// Tears down the UITK screen state: grid cells, showcase handlers, deck stage, both sticker
    /// popups, grid stage and the repaint and world ticks. It also clears collectionUIBuilt.
    /// Nothing happens when UseUITK is off.
    /// </summary>
    private void OnDisableUITK()
    {
        if (!UseUITK) return;
        Svc.Spotlight?.CancelIfShowing("col-deck-toggle");
        ClearActiveGrid();
        ClearShowcaseHandlers();
        ReleaseDeckStage();
        CloseStickerPopupUITK();
        CloseStickerEditorPopupUITK();
        gridStage?.Release();
        rtRepaint?.Pause();
        worldTick?.Pause();
        collectionUIBuilt = false;
    }

    /// <summary>
    /// Hides the home background, starts music, logs the screen view and builds the UITK collection
    /// only when a uiDocument is assigned; the coroutine ends in one step.
    /// </summary>
    protected override IEnumerator PreInitialize()
    {
        Svc.HideBackground();
        Svc.Music("music_home_*");
        Telemetry.ScreenView("collection_view", null);
        if (uiDocument != null) InitCollectionUITK();
        yield break;
    }


    /// <summary>
    /// Uses the same uiDocument check as PreInitialize, so teardown runs only when the UITK path
    /// could have been built.
    /// </summary>
    protected void OnDisable()
    {
        if (uiDocument != null) OnDisableUITK();
    }

    public void OnBack()
    {
        Presenter.Back();
    }

    /// <summary>
    /// Picks the deck to show in this order: a prefilled first deck; with an empty deck dictionary,
    /// a new deck whose editing copy takes its TemporaryName; with a null dictionary, only the
    /// header; otherwise the deck marked IsCurrent, or the first key in enumeration order.
    /// </summary>
    private void SelectInitialDeck()
    {
        Dictionary<int, Deck> decks = Svc.Decks.LoadedDecks;
        if (TryStartPrefilledDeck(decks)) return;
        if (decks != null && decks.Count == 0)
        {
            NewDeckUITK();
            if (deckbuilderUI.IsEditingDeck())
            {
                Deck editing = deckbuilderUI.GetEditingDeck();
                editing.Name = editing.TemporaryName;
            }
            RenderDeckHeader();
            return;
        }
        if (decks == null) { RenderDeckHeader(); return; }
        int current = -1;
        foreach (KeyValuePair<int, Deck> kvp in decks)
        {
            if (kvp.Value.IsCurrent) { current = kvp.Key; break; }
        }
        if (current == -1) current = decks.Keys.First();
        Svc.Decks.SelectedDeckIndex = current;
        Deck deck = decks[current];
        // A deck with no loaded characters and a nonzero ID fetches them asynchronously, and the
        // header and card states are rendered in the callback instead.
        if ((deck.TemporaryCharacters == null || deck.TemporaryCharacters.Count == 0) && deck.ID != 0)
        {
            Svc.GetDeckCharacters(deck.ID, chars =>
            {
                // A reply arriving after deck mode was left is ignored, and a null list becomes
                // empty.
                if (!deckMode) return;
                deck.TemporaryCharacters = chars ?? new List<CardInDeck>();
                RenderDeckHeader();
                RefreshCardStates();
            });
            return;
        }
        RenderDeckHeader();
        RefreshCardStates();
    }

    /// <summary>
    /// Revert and auto-deck go through ScheduleDeckRefresh, while save only re-renders the header.
    /// </summary>
    private void RevertDeckUITK()
    {
        deckbuilderUI.OnRevertChanges();
        ScheduleDeckRefresh();
    }

    private void SaveDeckUITK()
    {
        deckbuilderUI.OnSaveDeck();
        RenderDeckHeader();
    }

    private void AutoDeckUITK()
    {
        deckbuilderUI.OnAutoDeck();
        ScheduleDeckRefresh();
    }

    /// <summary>
    /// Adapter answering the collection screen's data questions from game singletons. MaxDecks
    /// gives −1 when no player is loaded, and view preferences are written to PlayerPrefs under
    /// VIEW_PREFS_KEY and saved at once.
    /// </summary>
    private sealed class CollectionData : UR.Game.Screens.CollectionScreen.ICollectionData
    {
        private readonly CollectionView view;
        public CollectionData(CollectionView view) { this.view = view; }

        public bool DeckStepPending()
        {
            return ClintCityPassView.DeckStepPending();
        }

        public bool HasUnsavedDeckChanges()
        {
            return view.deckbuilderUI != null && view.deckbuilderUI.HasUnsavedChanges();
        }

        public void SaveViewPref(string value)
        {
            PlayerPrefs.SetString(VIEW_PREFS_KEY, value);
            PlayerPrefs.Save();
        }

        public bool FirstDeckPrefilled { get { return GameMng.Instance != null && GameMng.Instance.ClientParameters != null && GameMng.Instance.ClientParameters.FirstDeckPrefilled; } }
        public int MaxDecks { get { return PlayerMng.Instance?.Player != null ? PlayerMng.Instance.Player.MaxDecks : -1; } }
        public long Now { get { return AcuteUtils.Timestamp; } }
        public bool SkinUnlocked(string skin) { return GameMng.Instance.ClientParameters.UnlockedSkins.Contains(skin); }
        public List<int> ImmortalSerials(int cardId) { return PlayerMng.Instance.Player.GetAllImmortalNumbersCertificatesForCard(cardId); }
        public List<int> RampageSerials(int cardId) { return PlayerMng.Instance.Player.GetAllRampageNumbersCertificatesForCard(cardId); }
    }

    /// <summary>
    /// Adapter for the screen's navigation requests. AskLeave shows a translated confirmation popup
    /// whose confirm action calls Presenter.ConfirmLeave and which passes no cancel action.
    /// </summary>
    private sealed class CollectionNavigation : UR.Game.Screens.CollectionScreen.ICollectionNavigation
    {
        private readonly CollectionView view;
        public CollectionNavigation(CollectionView view) { this.view = view; }

        public void ShowPresetsModal()
        {
            NewUI.PresetsModal.Show();
        }

        public void ReleaseInfoCardHook()
        {
            InfoCardView.Instance.OnOwnedCardsLoaded = null;
        }

        public void AskLeave(string titleKey, string textKey)
        {
            GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), () => view.Presenter.ConfirmLeave(), null, false);
        }

        public void GoHome()
        {
            HomeScene.Instance.OnHome(false);
        }
    }

    /// <summary>
    /// Static facade over the game's singletons and handlers; each property reads its Instance on
    /// every access and caches nothing. OwnedReady does the null checks that Owned itself skips.
    /// </summary>
    private static class Svc
    {
        public static Dictionary<int, Card> Owned { get { return CardsDB.Instance.CollectionCards; } }
        public static bool OwnedReady { get { return CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null; } }
        public static ClansMng Clans { get { return ClansMng.Instance; } }
        public static Player Player { get { return PlayerMng.Instance != null ? PlayerMng.Instance.Player : null; } }
        public static GenericPopupView Popup { get { return GenericPopupView.Instance; } }
        public static NewUI.HomeToastView Toast { get { return NewUI.HomeToastView.Instance; } }
        public static NewUI.SpotlightView Spotlight { get { return NewUI.SpotlightView.Instance; } }
        public static InfoCardView InfoCard { get { return InfoCardView.Instance; } }
        public static DecksView Decks { get { return DecksView.Instance; } }
        public static DeckToolsUITKView DeckTools { get { return DeckToolsUITKView.Instance; } }
        public static CollectionFiltersSheetView FiltersSheet { get { return CollectionFiltersSheetView.Instance; } }
        public static ClanPopupUITKView ClanPopup { get { return ClanPopupUITKView.Instance; } }
        public static CommonAssetsMng CommonAssets { get { return CommonAssetsMng.Instance; } }
        public static BattleRulesMng Rules { get { return BattleRulesMng.Instance; } }

        public static void HideBackground() { HomeScene.Instance.HideBackground(); }
        public static void Music(string key) { SoundMng.Instance.PlayMusic(key, true, true, false, 1); }
        public static void Sfx(string key) { SoundMng.Instance.PlaySFX(key, 1); }

        public static void FilterCardsByCriteria(List<CardInCollection> cards) { HomeScene.Instance.CollectionView.FormatsUI.FilterCardsByCriteria(cards); }
        public static void ResetFormatFilter(FiltersUI f) { if (f != null && f.FormatsUI != null) f.FormatsUI.ResetFilterButton(); }

        public static void Choice(string title, List<string> options, int current, System.Action<int> onPicked) { ChoicePopupView.Show(title, options, current, onPicked); }
        public static void Choice(string title, List<string> options, List<Sprite> icons, int current, System.Action<int> onPicked, System.Action<int> onLongPress = null) { ChoicePopupView.Show(title, options, icons, current, onPicked, onLongPress); }
        public static void HideChoice() { ChoicePopupView.Instance.Hide(); }
        public static void SitePager(VisualElement host, int page, int pages, System.Action<int> go) { MarketView.SitePager(host, page, pages, go); }

        public static Dictionary<int, Sticker> Stickers { get { return StickerzHandler.Stickers; } set { StickerzHandler.Stickers = value; } }
        public static void GetStickerz(System.Action<List<Sticker>> cb) { StickerzHandler.GetStickerz(cb); }
        public static void ApplySticker(int id, int x, int y, int rot, int size, int layer, System.Action cb) { StickerzHandler.ApplySticker(id, x, y, rot, size, layer, cb); }
        public static void UnapplySticker(int id, System.Action cb) { StickerzHandler.UnapplySticker(id, cb); }
        public static Vector2 GetGridPos(Vector2 pos) { return StickerzHandler.GetGridPos(pos); }
        public static Vector2 GetGridPosFromSingle(int pos) { return StickerzHandler.GetGridPosFromSingle(pos); }
        public static int GetSingleGridPos(Vector2 pos) { return StickerzHandler.GetSingleGridPos(pos); }
        public static Vector2 GetBackPosFromSingle(int pos) { return StickerzHandler.GetBackPosFromSingle(pos); }
        /// <summary>
        /// Showcase fetch always passes 0, false and null for the handler's extra parameters.
        /// </summary>
        public static void GetShowcase(System.Action<List<ShowcaseItem>> cb) { ShowcaseHandler.GetShowcase(cb, 0, false, null); }
        public static void AddToShowcase(ShowcaseItem item, System.Action cb) { ShowcaseHandler.AddToShowcase(item, cb); }
        public static void RemoveFromShowcase(ShowcaseItem item, System.Action cb) { ShowcaseHandler.RemoveFromShowcase(item, cb); }
        public static void SetShowcaseIndexes(List<ShowcaseItem> items, System.Action cb) { ShowcaseHandler.SetShowcaseIndexes(items, cb); }

        public static void GetPresetsList(int page, System.Action<List<Preset>, bool> cb, string sortBy = "date", int nbPerPage = 20, long filterPlayer = 0, string orderBy = "desc", int filterClan1 = 0, int filterFormat = 0) { PresetsHandler.GetPresetsList(page, cb, sortBy, nbPerPage, filterPlayer, orderBy, filterClan1, filterFormat); }
        public static void GetPreset(Preset p, System.Action cb) { PresetsHandler.GetPreset(p, cb); }
        public static void CopyPreset(int id, System.Action<int> cb, string name = null, System.Action onFailed = null) { PresetsHandler.CopyPreset(id, cb, name, onFailed); }
        public static void LikePreset(int id, System.Action<int, bool> cb) { PresetsHandler.LikePreset(id, cb); }
        public static void DeletePreset(int id, System.Action cb) { PresetsHandler.DeletePreset(id, cb); }

        public static void RefreshCardsOwned(System.Action cb) { CollectionHandler.RefreshCardsOwned(cb); }
        public static void GetDecks(GameObject caller, System.Action<List<Deck>> cb, System.Action onNoDecks = null, long deckFormatID = -1) { CollectionHandler.GetDecks(caller, cb, onNoDecks, deckFormatID); }
        public static void GetDeckCharacters(long deckID, System.Action<List<CardInDeck>> cb) { CollectionHandler.GetDeckCharacters(deckID, cb); }
        public static void SelectDeck(Deck deck, System.Action cb) { CollectionHandler.SelectDeck(deck, cb); }
        public static void GetAllDeckFormats(System.Action<List<DeckFormat>> cb) { CollectionHandler.GetAllDeckFormats(cb); }
    }

    /// <summary>
    /// Presets tab state: prExpanded starts at −1, and prSortBy starts at "date", the same as
    /// GetPresetsList's default sortBy.
    /// </summary>
    private readonly List<Preset> prPresets = new List<Preset>();
    private int prExpanded = -1;
    private string prSortBy = "date";
    private readonly List<KeyValuePair<VisualElement, CollectionCardHandlerPrefab>> prCards = new List<KeyValuePair<VisualElement, CollectionCardHandlerPrefab>>();
    private int proSortCol = -1;
    private readonly HashSet<int> proOpen = new HashSet<int>();

    [Tooltip("World distance from the runtime sticker camera at which the sticker is placed.")]
    [SerializeField] private float stickerCamDist = 10f;
    [Tooltip("Local scale applied to the StickerPrefab child so the sticker fills the popup RT.")]
    [SerializeField] private float stickerChildScale = 0.03f;

    private readonly List<VisualElement> colTabChips = new List<VisualElement>();
    private List<CardInCollection> uitkCards = new List<CardInCollection>();
    /// <summary>
    /// Grid cells and card handlers in use are kept by int key, and the two stacks hold released
    /// ones for reuse.
    /// </summary>
    private readonly Dictionary<int, VisualElement> activeCells = new Dictionary<int, VisualElement>();
    private readonly Dictionary<int, CollectionCardHandlerPrefab> activeHandlers = new Dictionary<int, CollectionCardHandlerPrefab>();
    private readonly Stack<VisualElement> cellPool = new Stack<VisualElement>();
    private readonly Stack<CollectionCardHandlerPrefab> handlerPool = new Stack<CollectionCardHandlerPrefab>();
    private List<ShowcaseItem> showcaseCache = new List<ShowcaseItem>();
    private readonly List<ScHandler> showcaseHandlers = new List<ScHandler>();
    private float deckListAskedAt = -1f;
    /// <summary>
    /// Starts as NaN rather than a coordinate.
    /// </summary>
    private float deckFoldDownY = float.NaN;
    private string stkFilter = "all";
    private int stkSelID = -1;
    private List<ShowcaseItem> showcaseItems = new List<ShowcaseItem>();
    /// <summary>
    /// stkPending is drained by LoadVisibleStickers; stickerFx and stickerFxMats are owned by the
    /// sticker effect methods above.
    /// </summary>
    private readonly List<StkPending> stkPending = new List<StkPending>();
    private readonly List<StickerFx> stickerFx = new List<StickerFx>();
    private readonly Dictionary<int, Material> stickerFxMats = new Dictionary<int, Material>();

    private static readonly int[] OtherViews = { 3, 4, 5 };
    private static readonly string[] ProCols = { "pro-c-deck", "pro-c-qty", "pro-c-clan", "pro-c-rar", "pro-c-name", "pro-c-lv", "pro-c-ed", "pro-c-pow", "pro-c-dmg", "pro-c-ab" };
    public static float CellButtonPressedAt = -10f;

    public UnityEngine.Camera CollectionCamera { get { return collectionCamera; } }
    public UnityEngine.UI.GridLayoutGroup CardsLayout { get { return cardsLayout; } }
    public UnityEngine.UI.VerticalLayoutGroup CardsListLayout { get { return cardsListLayout; } }
    public UnityEngine.GameObject CardPrefab3D { get { return cardPrefab; } }
    public UnityEngine.GameObject AlbumZone { get { return albumZone; } }
    public DeckbuilderUI DeckbuilderUI { get { return deckbuilderUI; } }
    public FiltersUI FiltersUI { get { return filtersUI; } }
    /// <summary>
    /// Looks up the FormatsUI component on every access and gives null when formatsUI is unset.
    /// </summary>
    public FormatsUI FormatsUI { get { return formatsUI != null ? formatsUI.GetComponent<FormatsUI>() : null; } }
    public UnityEngine.GameObject PinnedFormatGroup { get { return pinnedFormatGroup; } }
    public TMPro.TextMeshProUGUI PinnedFormatNameText { get { return pinnedFormatNameText; } }
    public System.Action OnFirstCardLineLoaded { set { onFirstCardLineLoaded = value; } }
    public bool ShouldShowFirstCardToEvolve { set { shouldShowFirstCardToEvolve = value; } }
    public bool IsBottomPanelVisible { get { return bottomPanelVisible; } }

    /// <summary>
    /// Stores the clan, refreshes its chip and reapplies all filters.
    /// </summary>
    public void SetCurrentClan(Clan clan, bool force = false)
    {
        currentClanUITK = clan;
        RefreshClanChip();
        ApplyFiltersUITK();
    }
    public void UpdateAllCardsInCollection()
    {
        foreach (KeyValuePair<int, CollectionCardHandlerPrefab> kvp in activeHandlers)
            if (kvp.Value != null) kvp.Value.UpdateCollectionCardState();
    }
    /// <summary>
    /// Refreshes only the active handlers whose card has this ID and already has a spawned card,
    /// then reapplies the filters to the whole grid.
    /// </summary>
    public void RefreshCardsWithID(int id)
    {
        foreach (KeyValuePair<int, CollectionCardHandlerPrefab> kvp in activeHandlers)
            if (kvp.Value != null && kvp.Value.CardInCollection != null && kvp.Value.CardInCollection.Card != null
                && kvp.Value.CardInCollection.Card.ID == id && kvp.Value.SpawnedCard != null) kvp.Value.RefreshCard();
        ApplyFiltersUITK();
    }
    public void ApplyFiltersAndShowCards() { ApplyFiltersUITK(); }

    /// <summary>
    /// Filters asynchronously; the result replaces uitkCards, with null becoming an empty list,
    /// before the grid is laid out again.
    /// </summary>
    public void ApplyFilterByFaction(string[] codenames)
    {
        if (filtersUI == null || collectionCards == null) return;
        filtersUI.FilterByFaction(codenames, collectionCards, fC =>
        {
            uitkCards = fC ?? new List<CardInCollection>();
            RelayoutGrid();
        });
    }

    public void OnAlbumSwitch(bool forceEnable = false)
    {
    }

    public void RefreshAlbumButton()
    {
    }

    /// <summary>
    /// The presenter builds cards from the dictionary's values, and collectionCards is then read
    /// back from the presenter.
    /// </summary>
    private void GenerateEvos(Dictionary<int, Card> cards)
    {
        Presenter.BuildCards(cards.Values);
        collectionCards = Presenter.Cards;
    }
}
