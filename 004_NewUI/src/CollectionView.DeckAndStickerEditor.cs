/*
 * Handles several parts of the collection screen. It recycles grid cells and their card handlers
 * into pools, and re-anchors world-space cards on each world tick while a showcase drag clips its
 * window to the dragged cell. It loads and selects decks through CollectionView.Svc, renders the
 * deck header and reacts to refused deck saves by server code. It also builds the stickerz tab and
 * a card-back sticker editor. The preview and the popup editor share the stkCanvas, stkHintLbl and
 * stkCountLbl targets: opening the popup rebinds them, closing restores the preview, and
 * RenderPlacedStickers always draws into whichever set is current from Player.StuckStickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR;

public partial class CollectionView : View, ICollectionViewCompositionHost {
    /// <summary>
    /// Returns the cell at grid index i to cellPool and its card handler to handlerPool. The two
    /// lookups are independent, so an index that has only one of them still gets that one recycled.
    /// The callbacks are unregistered and the hover style cleared so a pooled element carries
    /// nothing from its old index.
    /// </summary>
    private void RecycleCell(int i) {
        if (activeCells.TryGetValue(i, out VisualElement e)) {
            // Detached from the grid stage before it leaves the hierarchy.
            gridStage?.Detach(e, uitkHandlerRoot);
            e.UnregisterCallback<ClickEvent>(CellClicked);
            e.UnregisterCallback<PointerEnterEvent>(CellHoverIn);
            e.UnregisterCallback<PointerLeaveEvent>(CellHoverOut);
            SetCellHover(e, false);
            e.style.display = DisplayStyle.None;
            e.RemoveFromHierarchy();
            cellPool.Push(e);
            activeCells.Remove(i);
        }
        if (activeHandlers.TryGetValue(i, out CollectionCardHandlerPrefab h)) {
            h.gameObject.SetActive(false);
            handlerPool.Push(h);
            activeHandlers.Remove(i);
        }
    }

    /// <summary>
    /// Toggles the "in-deck" class on each visible cell. Marks are only set in deck mode while a
    /// deck is being edited; otherwise every cell loses the class.
    /// </summary>
    private void RefreshInDeckMarks() {
        bool marking = deckMode && deckbuilderUI != null && deckbuilderUI.IsEditingDeck();
        foreach (KeyValuePair<int, VisualElement> kv in activeCells) {
            int i = kv.Key;
            // Keys outside uitkCards are left unmarked instead of indexing out of range.
            bool inDeck = marking && i >= 0 && i < uitkCards.Count &&
                          deckbuilderUI.IsCardContainedInSelectedDeck(uitkCards[i]);
            kv.Value.EnableInClassList("in-deck", inDeck);
        }
    }

    /// <summary>
    /// Refreshes each active handler's card state, then recomputes the in-deck marks, which depend
    /// on the same deck selection.
    /// </summary>
    private void RefreshCardStates() {
        foreach (KeyValuePair<int, CollectionCardHandlerPrefab> kv in activeHandlers) {
            kv.Value.UpdateCollectionCardState();
        }
        RefreshInDeckMarks();
    }

    private void ClearActiveGrid() {
        // The keys are copied first because RecycleCell removes entries from activeCells, and
        // enumerating the live key collection while it changes would throw.
        foreach (int k in activeCells.Keys.ToList()) {
            RecycleCell(k);
        }
    }

    /// <summary>
    /// True only for a real number: NaN and both infinities fail.
    /// </summary>
    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// The order matters: scroll lock and drag translate first, then world cards are positioned,
    /// and only then is the drag window synced from the dragged cell's rect.
    /// </summary>
    private void WorldTick() {
        // pager lock
        if ((scDragging || scScrollHeld) && scScroll != null && scScroll.scrollOffset != scScrollLock) {
            scScroll.scrollOffset = scScrollLock;
        }
        // Drag window follows the finger every world tick.
        if (scDragging) UpdateShowcaseDragTranslate();
        // World cards re-anchor every tick.
        gridStage?.Position();
        if (colTab == "showcase") SyncShowcaseDragOverlay();
    }

    /// <summary>Keep the window clipped to the dragged cell's current rect, read
    /// fresh every tick.</summary>
    private void SyncShowcaseDragOverlay() {
        if (uiRoot == null || gridStage == null) return;
        // Depth bias goes to the dragged cell while dragging and is cleared with null otherwise,
        // every tick.
        gridStage.SetDepthBias(scDragging ? scDragCell : null, 1f);
        if (!scDragging || scDragCell == null) { gridStage.HideWindow(); return; }
        // worldBound's values are not always finite floats.
        Rect b = scDragCell.worldBound;
        // An unusable rect skips this tick and leaves the previous window in place; a width of 1
        // or less is treated as not yet laid out.
        if (!Finite(b.x) || !Finite(b.y) || b.width <= 1f) return;
        gridStage.WindowInto(uiRoot, b, SC_DRAG_CLIP_PAD, "col-rt-clip", "col-rt");
    }

    private void ClearDeckHandlers() {
        deckCardStage?.Clear();
    }

    /// <summary>Tear down the deck stage.</summary>
    private void ReleaseDeckStage() {
        deckCardStage?.Release();
    }

    /// <summary>
    /// Sets the layer on go and, through recursion, on every descendant transform's object.
    /// </summary>
    private static void SetLayerRecursively(GameObject go, int layer) {
        go.layer = layer;
        foreach (Transform t in go.transform) SetLayerRecursively(t.gameObject, layer);
    }

    // ------------------------- Deck -------------------------

    private void EnsureDeckLoadedUITK() {
        // Without a DecksView only the header is rendered, which shows the no-deck state.
        if (CollectionView.Svc.Decks == null) {
            RenderDeckHeader();
            return;
        }
        // Decks are fetched only once. They are stored in list order under keys starting at 1, so
        // three decks get keys 1, 2 and 3. Selection and the deck list then run inside the
        // callback, which is why this branch returns early.
        if (CollectionView.Svc.Decks.LoadedDecks == null) {
            CollectionView.Svc.GetDecks(gameObject, delegate (List<Deck> decks) {
                CollectionView.Svc.Decks.LoadedDecks = new Dictionary<int, Deck>();
                int k = 1;
                foreach (Deck d in decks) {
                    CollectionView.Svc.Decks.LoadedDecks.Add(k, d);
                    k += 1;
                }
                SelectInitialDeck();
                ShowAskedDeckList();
            }, null, -1L);
            return;
        }
        SelectInitialDeck();
        ShowAskedDeckList();
    }

    private void CheckDeckFormats() {
        // A deck counts only while the builder reports it is editing one; otherwise a popup asks
        // the player to select one first.
        Deck d = deckbuilderUI.IsEditingDeck() ? deckbuilderUI.GetEditingDeck() : null;
        if (d == null) {
            CollectionView.Svc.Popup.Show(T._("Gamemodes"), T._("Select a deck first"), false);
            return;
        }
        CollectionView.Svc.DeckTools.ShowFormatCheck(d);
    }

    // ---- header ----
    public void RenderDeckHeader() {
        // Does nothing until both the header container and the deck builder exist.
        if (deckHeaderInner == null || deckbuilderUI == null) {
            return;
        }
        deckHeaderInner.Clear();
        Deck d = deckbuilderUI.IsEditingDeck() ? deckbuilderUI.GetEditingDeck() : null;
        // count is the number of deck entries and level is the sum of their levels. Two cards at
        // levels 3 and 5 give count 2 and level 8; with no deck or no characters both stay 0.
        int count = 0, level = 0;
        if (d != null && d.TemporaryCharacters != null) {
            count = d.TemporaryCharacters.Count;
            foreach (CardInDeck cid in d.TemporaryCharacters) level += cid.Level;
        }
        RenderSiteDeck(d, count, level);
    }

    // Refresh the header and card states once more shortly after.
    private void ScheduleDeckRefresh() {
        // Runs the header and card-state refresh once, 250 ms later, on uiRoot.
        NewUI.UITK.Once(uiRoot, () => {
            RenderDeckHeader();
            RefreshCardStates();
        }, 250L);
    }

    /// <summary>
    /// Wraps the icon string in a "dci" label and defers to the element overload.
    /// </summary>
    private VisualElement DeckCounter(string icon, string val) {
        return DeckCounter(NewUI.UITK.L("dci", icon), val);
    }

    /// <summary>
    /// A null icon yields a counter with only the value label.
    /// </summary>
    private VisualElement DeckCounter(VisualElement icon, string val) {
        VisualElement c = NewUI.UITK.E("dcount");
        if (icon != null) c.Add(icon);
        c.Add(NewUI.UITK.L("dcv", val));
        return c;
    }

    private static string DeckDisplayName(Deck d) {
        // The unsaved temporary name wins when set, and an edited deck gets a trailing "*", so
        // "Aggro" becomes "Aggro*".
        string nm = string.IsNullOrEmpty(d.TemporaryName) ? d.Name : d.TemporaryName;
        bool edited = d.IsEdited();
        return edited ? nm + "*" : nm;
    }

    // ---- deck choice popup ----
    private void OpenDeckChoicePopup() {
        // The chooser reports a picked key to SelectDeckUITK and a new-deck request to
        // NewDeckUITK.
        if (CollectionView.Svc.DeckTools == null) {
            return;
        }
        CollectionView.Svc.DeckTools.ShowDecks(delegate (int j) {
            SelectDeckUITK(j);
        }, delegate () {
            NewDeckUITK();
        });
    }

    private void SelectDeckUITK(int deckKey) {
        DecksView c = CollectionView.Svc.Decks;
        // Unknown keys and the key that is already selected are ignored, so re-picking the current
        // deck triggers no reload.
        if (c == null || c.LoadedDecks == null || !c.LoadedDecks.ContainsKey(deckKey)) {
            return;
        }
        if (deckKey == c.SelectedDeckIndex) {
            return;
        }
        c.SelectedDeckIndex = deckKey;
        Deck deck = c.LoadedDecks[deckKey];
        // Exactly one loaded deck ends up with IsCurrent set.
        foreach (KeyValuePair<int, Deck> keyValuePair in c.LoadedDecks) {
            keyValuePair.Value.IsCurrent = keyValuePair.Key == deckKey;
        }
        // A deck with ID 0 is never sent to the server, neither as the selection nor for its
        // characters; it is only re-rendered locally.
        if (deck.ID != 0L) {
            CollectionView.Svc.SelectDeck(deck, delegate () { });
        }
        // Characters are fetched only when the deck has none locally.
        bool needLoad = deck.TemporaryCharacters == null || deck.TemporaryCharacters.Count == 0;
        if (needLoad && deck.ID != 0L) {
            CollectionView.Svc.GetDeckCharacters(deck.ID, delegate (List<CardInDeck> chars) {
                // A reply that arrives after leaving deck mode is dropped.
                if (!deckMode) {
                    return;
                }
                // A null reply becomes an empty list, so the deck is not fetched again as
                // empty-null.
                deck.TemporaryCharacters = chars ?? new List<CardInDeck>();
                RenderDeckHeader();
                RefreshCardStates();
            });
            return;
        }
        RenderDeckHeader();
        RefreshCardStates();
    }

    private void NewDeckUITK() {
        DecksView c = CollectionView.Svc.Decks;
        if (c == null || c.LoadedDecks == null || CollectionView.Svc.Player == null) {
            return;
        }
        // Creation stops at Player.MaxDecks loaded decks.
        if (c.LoadedDecks.Count >= CollectionView.Svc.Player.MaxDecks) {
            CollectionView.Svc.Popup.Show(T._("Wait!"),
                T._("You already have {0} or more decks", new object[] { CollectionView.Svc.Player.MaxDecks }),
                false);
            return;
        }
        // The new key follows the largest existing key, not the count: keys 1, 2 and 5 give 6, and
        // an empty dictionary gives 1.
        int nk = c.LoadedDecks.Count <= 0 ? 1 : c.LoadedDecks.Keys.Max() + 1;
        // The new deck starts with an empty character list and is selected locally without any
        // server call.
        Deck nd = new Deck { TemporaryCharacters = new List<CardInDeck>() };
        c.LoadedDecks.Add(nk, nd);
        Telemetry.Tap("deck_new");
        c.SelectedDeckIndex = nk;
        foreach (KeyValuePair<int, Deck> kv in c.LoadedDecks) kv.Value.IsCurrent = kv.Key == nk;
        RenderDeckHeader();
        RefreshCardStates();
    }

    // rename popup
    private void RenameDeckUITK() {
        RenameDeckUITK(null);
    }

    private void RenameDeckUITK(string reason) {
        // Only a deck currently being edited can be renamed.
        if (!deckbuilderUI.IsEditingDeck()) {
            return;
        }
        Deck deck = deckbuilderUI.GetEditingDeck();
        // Input rules are set just before Show so they apply to this prompt.
        CollectionView.Svc.Popup.SetNextInputRules(32, true);
        // A given reason, such as a server refusal message, replaces the default prompt text. The
        // current temporary name is passed as the prefilled value.
        CollectionView.Svc.Popup.Show(T._("Rename your deck"), reason ?? T._("Enter a new name for your deck"), T._("Deck name"),
            delegate (string name) {
                // The name is trimmed and stored only as TemporaryName; only the header is
                // redrawn.
                deck.TemporaryName = name.Trim();
                RenderDeckHeader();
            }, null, false, false, false, deck.TemporaryName);
    }

    // Called when the server refuses a deck save: code and message decide the follow-up.
    public void OnDeckSaveRefused(Deck deck, int code, string message) {
        switch (code) {
        case 1: // deck name rejected
        // Codes 1 and 2 reopen the rename prompt with the server message, but only if the refused
        // deck is the one being edited. Otherwise they fall through to the plain error popup at
        // the end.
        case 2:
            if (deckbuilderUI != null && deckbuilderUI.IsEditingDeck() && deckbuilderUI.GetEditingDeck() == deck) {
                RenameDeckUITK(message);
                return;
            }
            break;
        case 4: // adjust levels to the owned copies
            if (deck.TemporaryCharacters != null) {
                // Distinct IDs mean each card is reconciled once, even when the deck holds several
                // entries with the same ID. Cards missing from Owned are left as they are.
                foreach (int cid in deck.TemporaryCharacters.Select(c => c.ID).Distinct().ToList()) {
                    if (CollectionView.Svc.Owned.TryGetValue(cid, out Card owned)) {
                        deck.ReconcileOwnedLevels(owned);
                    }
                }
            }
            CollectionView.Svc.Popup.Show(T._("Error"),
                message + "\n" + T._("Levels were adjusted to the copies you own. Check your deck, then save again."),
                false);
            RenderDeckHeader();
            RefreshCardStates();
            return;
        case 5: // offer the deck list
            // The confirm action opens the deck chooser.
            CollectionView.Svc.Popup.Show(T._("Error"), message, () => OpenDeckChoicePopup(), null,
                T._("My decks"), T._("Cancel"), false);
            return;
        case 6: // offer to retry the save
            CollectionView.Svc.Popup.Show(T._("Error"), message,
                () => { deckbuilderUI.OnSaveDeck(); }, null, T._("Retry"), T._("Cancel"), false);
            return;
        case 7: // remove cards that are not owned
            if (deck.TemporaryCharacters != null) {
                // Drops entries with a non-positive ID and entries whose ID is absent from Owned;
                // the header and card states are refreshed before the message is shown.
                deck.TemporaryCharacters.RemoveAll(c => c.ID <= 0 || !CollectionView.Svc.Owned.ContainsKey(c.ID));
            }
            RenderDeckHeader();
            RefreshCardStates();
            CollectionView.Svc.Popup.Show(T._("Error"), message, false);
            return;
        }
        // Reached for unlisted codes and for codes 1 or 2 when the refused deck is not being
        // edited.
        CollectionView.Svc.Popup.Show(T._("Error"), message, false);
    }

    // ------------------------- Stickerz -------------------------

    private void RenderStickerzTab() {
        // Rebuilds the whole tab: a scroll view with hidden scrollbars, a "…" placeholder, then
        // the server fetch. stkScroll is kept so the callback can check it still exists.
        gridBodies.Clear();
        ScrollView s = new ScrollView(ScrollViewMode.Vertical);
        s.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        s.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        s.style.flexGrow = 1;
        s.style.minHeight = 0;
        NewUI.UITK.EnableDragScroll(s);
        stkScroll = s;
        VisualElement c = s.contentContainer;
        gridBodies.Add(s);
        c.Add(NewUI.UITK.L("tiny t3 center", "…"));
        // Svc.Stickers is rebuilt from every fetch, even if the tab has since been left, so the
        // catalog stays current for StuckList and the click handlers.
        CollectionView.Svc.GetStickerz(delegate (List<Sticker> stickerzz) {
            CollectionView.Svc.Stickers = new Dictionary<int, Sticker>();
            if (stickerzz != null) {
                foreach (Sticker p in stickerzz) CollectionView.Svc.Stickers[p.ID] = p;
            }
            // If the view was disabled, the tab changed or the scroll view is gone, the catalog
            // update above still stands but nothing is drawn.
            if (!isActiveAndEnabled || colTab != "stickerz" || stkScroll == null) return;
            List<int> owned = CollectionView.Svc.Player.LoadedPlayer.GetStickerz() ?? new List<int>();
            stkScroll.Clear();
            stkScroll.Add(BuildStickerEditor());
            stkScroll.Add(NewUI.UITK.L("stk-section", T._("Your stickerz")));
            VisualElement g = NewUI.UITK.E("stk-grid");
            stkScroll.Add(g);
            int shown = 0;
            foreach (Sticker p in stickerzz) {
                // res is true for restriction 1. Under the "owned" filter such stickers show even
                // when not owned, "unlock" hides owned ones, and any other filter shows all.
                bool res = p.Restriction == 1;
                bool hasIt = owned.Contains(p.ID);
                if (stkFilter == "owned" && !(hasIt || res)) continue;
                if (stkFilter == "unlock" && hasIt) continue;
                VisualElement item = NewUI.UITK.E("stk-item" + (hasIt ? "" : " lck"));
                VisualElement start = NewUI.UITK.E("st-img");
                LoadStickerImgUITK(p, start, false, null);
                item.Add(start);
                string nm = string.IsNullOrEmpty(p.Name) ? ("#" + p.ID) : p.Name;
                item.Add(NewUI.UITK.L("st-name", nm));
                if (!hasIt) {
                    // Only unowned stickers show a cost. A shard cost takes precedence, and a
                    // price is shown only when there is no shard cost.
                    if (p.Shard > 0) {
                        VisualElement sc = NewUI.UITK.E("st-cost");
                        VisualElement shard = NewUI.UITK.L("iconm fas", "\uf249"); // sticker glyph
                        NewUI.UITK.SetGradient(shard, "#ffc2b4,#f9a6a6");
                        sc.Add(shard);
                        sc.Add(NewUI.UITK.L("st-price", p.Shard.ToString()));
                        item.Add(sc);
                    } else if (p.Price > 0) {
                        VisualElement sc = NewUI.UITK.E("st-cost");
                        VisualElement coin = NewUI.UITK.L("iconm fas", "\uf249");
                        NewUI.UITK.SetGradient(coin, "#e85a9c,#b3246b"); // dark pink
                        sc.Add(coin);
                        sc.Add(NewUI.UITK.L("st-price", p.Price.ToString()));
                        item.Add(sc);
                    }
                }
                // The ID is copied for the closure, and the sticker is looked up in Svc.Stickers
                // at click time, so a later rebuilt catalog is used.
                int id = p.ID;
                item.RegisterCallback<ClickEvent>(delegate (ClickEvent evt) {
                    ShowStickerPopupUITK(CollectionView.Svc.Stickers[id]);
                });
                g.Add(item);
                shown++;
            }
            // With nothing shown, the empty message depends on the filter.
            if (shown == 0) {
                VisualElement empty = NewUI.UITK.E("stk-empty");
                string msg = stkFilter == "owned" ? T._("You don't own any stickerz yet")
                           : stkFilter == "unlock" ? T._("All stickerz unlocked!")
                                                   : T._("No stickerz available");
                empty.Add(NewUI.UITK.L("e t3 center", msg));
                stkScroll.Add(empty);
            }
            stkScroll.Add(NewUI.UITK.E("footer-spacer"));
        });
    }

    private Label StkChip(string key, string label) {
        // The chip matching stkFilter is styled active. Clicking one sets the filter and rebuilds
        // the whole tab, fetching again.
        return NewUI.UITK.Btn(key == stkFilter ? "chip act" : "chip", label, delegate {
            stkFilter = key;
            RenderStickerzTab();
        });
    }

    private VisualElement CardBackEl(bool big) {
        VisualElement el = NewUI.UITK.E(big ? "stk-card-back big" : "stk-card-back");
        // card back sprite from Resources; fallback dark gradient.
        Sprite spr = Resources.Load<Sprite>("UITK/CardBackBasic");
        if (spr != null) el.style.backgroundImage = new StyleBackground(spr);
        else el.style.backgroundImage = new StyleBackground(NewUI.UITK.Gradient("#1a1030,#0c0818"));
        return el;
    }

    private VisualElement BuildStickerEditor() {
        // Builds the permanent card-back preview with an Edit button.
        VisualElement ed = NewUI.UITK.E("stk-editor");
        ed.Add(NewUI.UITK.L("stk-editor-h komik", T._("Card back · customize it")));
        VisualElement back = CardBackEl(false);
        // stickers live on a canvas inside the back so their coordinates follow the back's size
        stkPreviewCanvas = NewUI.UITK.E("stk-canvas");
        back.Add(stkPreviewCanvas);
        ed.Add(back);
        stkPreviewHint = NewUI.UITK.L("stk-empty-hint", "");
        ed.Add(stkPreviewHint);
        VisualElement tools = NewUI.UITK.E("stk-tools");
        stkPreviewCount = NewUI.UITK.L("stc", "");
        tools.Add(stkPreviewCount);
        tools.Add(NewUI.UITK.Btn("btn sm primary", T._("Edit"), delegate () { OpenStickerEditorPopupUITK(); }));
        ed.Add(tools);
        // The preview fields are always replaced, but the shared targets are rebound only when the
        // popup is not open, so a rebuild during editing does not steal the popup's canvas or
        // labels.
        if (!stkEditing) {
            stkHintLbl = stkPreviewHint;
            stkCountLbl = stkPreviewCount;
        }
        if (!stkEditing) stkCanvas = stkPreviewCanvas;
        // Placement uses the canvas's resolved width, so stickers are redrawn whenever its
        // geometry changes.
        stkPreviewCanvas.RegisterCallback<GeometryChangedEvent>(delegate (GeometryChangedEvent ev) { RenderPlacedStickers(); });
        RenderPlacedStickers();
        return ed;
    }

    private void OpenStickerEditorPopupUITK() {
        if (uiRoot == null) return;
        // Any open editor is closed first, so at most one popup exists.
        CloseStickerEditorPopupUITK();
        DropGridFocus();
        RaiseDocForPopup(true);
        stkEditPopup = NewUI.UITK.E("stk-pop-scrim stk-ed-scrim");
        // Only a press on the scrim itself closes the popup; presses inside the sheet have another
        // target.
        stkEditPopup.RegisterCallback<PointerDownEvent>(delegate (PointerDownEvent e) {
            if (e.target == stkEditPopup) CloseStickerEditorPopupUITK();
        });
        VisualElement sheet = NewUI.UITK.E("stk-ed-sheet");
        sheet.Add(NewUI.UITK.L("h3 komik stk-ed-h", T._("Card back")));
        stkStage = NewUI.UITK.E("stk-ed-stage");
        // ghost layer behind the back
        stkGhost = NewUI.UITK.E("stk-ghost");
        stkGhost.pickingMode = PickingMode.Ignore;
        stkStage.Add(stkGhost);
        VisualElement back = CardBackEl(true);
        stkCanvas = NewUI.UITK.E("stk-canvas");
        back.Add(stkCanvas);
        stkStage.Add(back);
        stkOverlay = NewUI.UITK.E("stk-ovl");
        stkOverlay.pickingMode = PickingMode.Ignore;
        stkStage.Add(stkOverlay);
        sheet.Add(stkStage);
        stkHintLbl = NewUI.UITK.L("stk-empty-hint", "");
        sheet.Add(stkHintLbl);
        VisualElement tools = NewUI.UITK.E("stk-tools");
        stkCountLbl = NewUI.UITK.L("stc", "");
        tools.Add(stkCountLbl);
        tools.Add(NewUI.UITK.Btn("btn sm", T._("Remove all"), delegate () { DetachAllStickersUITK(); }));
        tools.Add(NewUI.UITK.Btn("btn sm primary", T._("Done"), delegate () { CloseStickerEditorPopupUITK(); }));
        sheet.Add(tools);
        stkEditPopup.Add(sheet);
        uiRoot.Add(stkEditPopup);
        // stkEditing is set before rendering so the selection overlay and the editing hint are
        // drawn.
        stkEditing = true;
        InitStickerEditorGestures();
        stkCanvas.RegisterCallback<GeometryChangedEvent>(delegate (GeometryChangedEvent ev) { RenderPlacedStickers(); });
        RenderPlacedStickers();
    }

    private void CloseStickerEditorPopupUITK() {
        // Only acts when a popup is open.
        if (stkEditPopup == null) return;
        stkEditPopup.RemoveFromHierarchy();
        stkEditPopup = null;
        RaiseDocForPopup(false);
        stkStage = null; stkGhost = null; stkOverlay = null;
        stkEditing = false;
        // The selection is cleared and the shared targets return to the preview, which is then
        // redrawn.
        stkSelID = -1;
        // point back at the permanent preview
        stkCanvas = stkPreviewCanvas;
        stkHintLbl = stkPreviewHint;
        stkCountLbl = stkPreviewCount;
        RenderPlacedStickers();
    }

    /// <summary>
    /// Creates the player's list when it is missing. Returns a new list of the same StuckSticker
    /// objects, so changes to them change player data. Entries whose ID is not in the Svc.Stickers
    /// catalog are dropped, and the rest are ordered by ascending Layer, which is their paint
    /// order.
    /// </summary>
    private List<StuckSticker> StuckList() {
        Player p = CollectionView.Svc.Player;
        if (p == null) return new List<StuckSticker>();
        if (p.StuckStickers == null) p.StuckStickers = new List<StuckSticker>();
        return p.StuckStickers.Where(sS => CollectionView.Svc.Stickers.ContainsKey(sS.ID)).OrderBy(sS => sS.Layer).ToList();
    }

    /// <summary>
    /// Moves the sticker above all others and returns true when its layer changed. Layers 1, 2 and
    /// 3 with layer 1 selected give it 4. A sole sticker at layer 3 stays and returns false. Two
    /// stickers at 3 give the selected one 4.
    /// </summary>
    private bool PromoteSticker(StuckSticker sS) {
        List<StuckSticker> all = StuckList();
        if (all.Count == 0) return false;
        int top = all.Max(s => s.Layer);
        if (sS.Layer > top || (sS.Layer == top && all.Count(s => s.Layer == top) == 1)) return false;
        sS.Layer = top + 1;
        return true;
    }

    private void SaveStickerUITK(StuckSticker sS, Action done = null) {
        // The stored single position is split into integer grid x and y for the server. The sound
        // and done run only in the server callback.
        Vector2 gp = CollectionView.Svc.GetGridPosFromSingle(sS.Position);
        CollectionView.Svc.ApplySticker(sS.ID, (int)gp.x, (int)gp.y, sS.Rotation, sS.Size, sS.Layer, delegate () {
            CollectionView.Svc.Sfx("sticker_stick");
            done?.Invoke();
        });
    }

    // Rebuild the placed stickers on the canvas, the ghost layer and, for the
    // selected sticker while editing, the handle overlay.
    private void RenderPlacedStickers() {
        // Skipped while the canvas is not attached to a panel.
        if (stkCanvas == null || stkCanvas.panel == null) return;
        stkCanvas.Clear();
        stkGhost?.Clear();
        stkOverlay?.Clear();
        List<StuckSticker> list = StuckList();
        // A selection whose sticker is no longer listed is cleared.
        if (stkSelID != -1 && !list.Any(s => s.ID == stkSelID)) stkSelID = -1;
        // Each copy carries its model in userData, which is how SyncPlacedGeom,
        // BringStickerToFront and the gestures find it again.
        VisualElement placed(StuckSticker sS) {
            VisualElement el = NewUI.UITK.E("placed");
            el.userData = sS;
            VisualElement img = NewUI.UITK.E("pl-img");
            if (CollectionView.Svc.Stickers.TryGetValue(sS.ID, out Sticker st)) LoadStickerImgUITK(st, img, true, null);
            el.Add(img);
            UpdatePlacedGeom(el, sS);
            return el;
        }
        // Each sticker is drawn on the canvas and the ghost. Only the selected one, and only while
        // editing, also gets an overlay copy with a box and the delete, rotate and scale handles.
        foreach (StuckSticker sS in list) {
            stkCanvas.Add(placed(sS));
            if (stkGhost != null) stkGhost.Add(placed(sS));
            if (stkEditing && stkOverlay != null && sS.ID == stkSelID) {
                VisualElement sel = NewUI.UITK.E("placed");
                sel.userData = sS;
                sel.pickingMode = PickingMode.Ignore;
                VisualElement box = NewUI.UITK.E("pl-box");
                box.pickingMode = PickingMode.Ignore;
                sel.Add(box);
                sel.Add(NewUI.UITK.L("pl-handle pl-del", "✕"));
                sel.Add(NewUI.UITK.L("pl-handle pl-rot", "↻"));
                sel.Add(NewUI.UITK.L("pl-handle pl-scale", "⤡"));
                UpdatePlacedGeom(sel, sS);
                stkOverlay.Add(sel);
            }
        }
        if (stkCountLbl != null) stkCountLbl.text = T._("{0} stuck", new object[] { list.Count });
        if (stkHintLbl != null) {
            string hint;
            if (list.Count == 0) hint = T._("Tap a sticker to stick it on the back of all your cards.");
            else if (stkEditing) hint = T._("Select a sticker · drag to move · ↻ rotate · ⤡ resize · ✕ detach");
            else hint = T._("Tap Edit to move, resize or remove your stickerz.");
            stkHintLbl.text = hint;
        }
    }

    /// <summary>Position, size and rotation of a placed sticker on the back, in
    /// percent of the canvas.</summary>
    private void UpdatePlacedGeom(VisualElement el, StuckSticker sS) {
        // Size is the canvas width times STK_BASE_FRAC times Size/50, so Size 50 gives exactly the
        // base fraction; an unresolved width falls back to 168. Position 0 maps to 50%, the
        // centre, and y is flipped because back y points up. A point a quarter of BACK_W right of
        // centre lands at left 75%. The -50% translate centres the element on that point, and the
        // rotation is negated.
        Vector2 pos = CollectionView.Svc.GetBackPosFromSingle(sS.Position);
        float w = stkCanvas.resolvedStyle.width;
        float size = (Finite(w) && w > 1f ? w : 168f) * STK_BASE_FRAC * (sS.Size / 50f);
        el.style.width = size;
        el.style.height = size;
        el.style.left = Length.Percent(50f + pos.x / BACK_W * 100f);
        el.style.top = Length.Percent(50f - pos.y / BACK_H * 100f);
        el.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-50f));
        el.style.rotate = new Rotate(new Angle(-sS.Rotation));
    }

    // Mirror a sticker's geometry from its model on every layer that shows it.
    private void SyncPlacedGeom(StuckSticker sS) {
        // Matches by reference to the model object, so every copy of the sticker on the three
        // layers is updated.
        void sync(VisualElement layer) {
            if (layer == null) return;
            foreach (VisualElement c in layer.Children()) {
                if (c.userData == sS) UpdatePlacedGeom(c, sS);
            }
        }
        sync(stkCanvas);
        sync(stkGhost);
        sync(stkOverlay);
    }

    // Move the sticker's elements to the top of their layers so it paints above the others.
    private void BringStickerToFront(StuckSticker sS) {
        void front(VisualElement layer) {
            if (layer == null) return;
            // The children are copied first because BringToFront reorders them during the loop;
            // the overlay is left alone.
            foreach (VisualElement c in layer.Children().ToList()) {
                if (c.userData == sS) c.BringToFront();
            }
        }
        front(stkCanvas);
        front(stkGhost);
    }

    // nearest ancestor with a class, stopping at the given element.
    private static VisualElement ClosestByClass(VisualElement v, string cls, VisualElement stopAt) {
        // v itself is checked first; the walk stops before stopAt and returns null if no match is
        // found.
        for (VisualElement c = v; c != null && c != stopAt; c = c.parent) if (c.ClassListContains(cls)) return c;
        return null;
    }

    /// <summary>
    /// Rounds and wraps to -179..180. 190 becomes -170, -200 becomes 160, and -180 becomes 180.
    /// </summary>
    private static int NormRot(float deg) {
        int r = Mathf.RoundToInt(deg) % 360;
        if (r > 180) r -= 360;
        if (r < -179) r += 360;
        return r;
    }

    /// <summary>
    /// The locals form one gesture's state, shared by the closures below, for this popup opening.
    /// stage keeps the stage they were registered on, so handlers from an earlier popup do nothing
    /// once stkStage changes.
    /// </summary>
    private void InitStickerEditorGestures() {
            bool blockerRegistered = false;
            string mode = null;
            StuckSticker cur = null;
            VisualElement curEl = null;
            bool dirty = false;
            float startRot = 0f, startAng = 0f;
            float baseDist = 1f, baseSize = ProPageSize;
            VisualElement stage = stkStage;
            Vector2 grabOff = Vector2.zero;
            stkStage.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.NoTrickleDown);
            stkStage.RegisterCallback<PointerMoveEvent>(OnMove, TrickleDown.NoTrickleDown);
            stkStage.RegisterCallback<PointerUpEvent>(OnUp, TrickleDown.NoTrickleDown);
            stkStage.RegisterCallback<PointerCancelEvent>(OnCancel, TrickleDown.NoTrickleDown);

            // A panel point as a position on the back (back units, y up, centre 0), and back.
            Vector2 ToBack(Vector2 p) {
                Rect r = stkCanvas.worldBound;
                return new Vector2(((p.x - r.x) / r.width - 0.5f) * BACK_W, (0.5f - (p.y - r.y) / r.height) * BACK_H);
            }
            // The inverse of ToBack, applied to the sticker's stored position, in panel
            // coordinates.
            Vector2 CenterOf(StuckSticker sS) {
                Rect r = stkCanvas.worldBound;
                Vector2 b = CollectionView.Svc.GetBackPosFromSingle(sS.Position);
                return new Vector2(r.x + (0.5f + b.x / BACK_W) * r.width, r.y + (0.5f - b.y / BACK_H) * r.height);
            }
            float AngleTo(Vector2 c, Vector2 p) => Mathf.Atan2(p.y - c.y, p.x - c.x) * Mathf.Rad2Deg;

            // A press on a handle of the selected sticker rotates, resizes or detaches it; a press
            // on a sticker selects it (front-most) and starts moving it; a press elsewhere clears
            // the selection.
            void OnDown(PointerDownEvent e) {
                // Ignored when the popup has changed or a gesture is already running, so only one
                // sticker moves at a time.
                if (stkCanvas == null || stkStage != stage || cur != null) return;
                VisualElement t = e.target as VisualElement;
                VisualElement handle = ClosestByClass(t, "pl-handle", stage);
                // A handle counts only if the selected sticker still resolves from StuckList.
                StuckSticker sel = handle != null ? StuckList().FirstOrDefault(s => s.ID == stkSelID) : null;
                if (sel != null && handle.ClassListContains("pl-del")) {
                    e.StopPropagation();
                    DetachStickerUITK(sel);
                    return;
                }
                if (sel != null) {
                    cur = sel;
                    // The rotate handle starts "rot"; any other handle starts "scale".
                    mode = handle.ClassListContains("pl-rot") ? "rot" : "scale";
                } else {
                    VisualElement pl = ClosestByClass(t, "placed", stage);
                    if (pl == null || !(pl.userData is StuckSticker)) {
                        // A press away from any sticker clears the selection and redraws only if
                        // something was selected.
                        if (stkSelID != -1) { stkSelID = -1; RenderPlacedStickers(); }
                        return;
                    }
                    cur = (StuckSticker)pl.userData;
                    mode = "move";
                    // A promotion marks the gesture dirty, so release saves the new layer even if
                    // the sticker never moves.
                    bool promoted = PromoteSticker(cur);
                    dirty |= promoted;
                    if (stkSelID != cur.ID || promoted) { stkSelID = cur.ID; RenderPlacedStickers(); }
                    BringStickerToFront(cur);
                }
                curEl = stkCanvas.Children().FirstOrDefault(c => c.userData == cur);
                Vector2 p = e.position, c0 = CenterOf(cur);
                // grabOff is the offset from the sticker centre to the press in back units, so
                // moving keeps that point under the finger instead of snapping the centre to it.
                grabOff = ToBack(p) - CollectionView.Svc.GetBackPosFromSingle(cur.Position);
                startRot = cur.Rotation;
                startAng = AngleTo(c0, p);
                // At least 1, so the scale ratio never divides by zero.
                baseDist = Mathf.Max(1f, Vector2.Distance(c0, p));
                baseSize = cur.Size;
                // The capture-out handler is registered only on the first press of this session.
                if (!blockerRegistered) {
                    // A capture taken away (popup closed, another element grabbing) ends the gesture.
                    stage.RegisterCallback<PointerCaptureOutEvent>(delegate { if (cur != null) Finish(); });
                    blockerRegistered = true;
                }
                // Capturing the pointer keeps moves and release coming to the stage even outside
                // it.
                stage.CapturePointer(e.pointerId);
                e.StopPropagation();
            }

            void OnMove(PointerMoveEvent e) {
                if (cur == null || stkCanvas == null) return;
                Vector2 p = e.position;
                if (mode == "move") {
                    // The back position minus the grab offset is scaled by 70, converted to a grid
                    // cell and then to a single position; staying in the same cell changes
                    // nothing.
                    Vector2 grid = CollectionView.Svc.GetGridPos((ToBack(p) - grabOff) * 70f);
                    int pos = CollectionView.Svc.GetSingleGridPos(grid);
                    if (pos == cur.Position) return;
                    cur.Position = pos;
                } else if (mode == "rot") {
                    // The stored angle runs opposite to the screen's (see UpdatePlacedGeom).
                    int rot = NormRot(startRot - (AngleTo(CenterOf(cur), p) - startAng));
                    if (rot == cur.Rotation) return;
                    cur.Rotation = rot;
                } else {
                    // Size scales with the distance ratio from the centre: baseSize 50 with the
                    // distance going from 100 to 150 gives 75, clamped to
                    // STK_SIZE_MIN..STK_SIZE_MAX.
                    int size = Mathf.Clamp(Mathf.RoundToInt(baseSize * Vector2.Distance(CenterOf(cur), p) / baseDist), STK_SIZE_MIN, STK_SIZE_MAX);
                    if (size == cur.Size) return;
                    cur.Size = size;
                }
                // Only real changes reach here; the model changes first, then every displayed copy
                // is re-laid out.
                dirty = true;
                SyncPlacedGeom(cur);
                e.StopPropagation();
            }

            // The gesture's result goes to the server once, on release.
            void Finish() {
                // State is cleared before saving, so a second Finish from OnUp or the capture-out
                // handler finds dirty false and does not save again.
                StuckSticker done = cur;
                bool save = dirty;
                cur = null; curEl = null; mode = null; dirty = false;
                if (save && done != null) SaveStickerUITK(done);
            }

            void OnUp(PointerUpEvent e) {
                if (cur == null) return;
                // Capture is released only if still held, then the gesture ends with at most one
                // save.
                if (stage.HasPointerCapture(e.pointerId)) stage.ReleasePointer(e.pointerId);
                Finish();
                e.StopPropagation();
            }

            void OnCancel(PointerCancelEvent e) {
                // A cancelled pointer ends the gesture like a release, still saving any change
                // already made.
                if (cur == null) return;
                if (stage.HasPointerCapture(e.pointerId)) stage.ReleasePointer(e.pointerId);
                Finish();
            }
    }
}
