using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class CollectionView : View, ICollectionViewCompositionHost
{
    #region Stickers

    // Stick a sticker on the card back, front-most, at the default spot and size.
    void StickStickerUITK(Sticker sk, Action done = null)
    {
        List<StuckSticker> stuck = StuckList();
        // The new sticker takes one more than the highest existing layer, e.g. layers 0, 3 and 1
        // give 4; with nothing stuck it starts at 0.
        int layer = stuck.Count > 0 ? stuck.Max(s => s.Layer) + 1 : 0;   // new sticker front-most
        Svc.ApplySticker(sk.ID, 0, ProPageSize, 0, ProPageSize, layer, () =>
        {
            Svc.Sfx("sticker_stick");
            // Reflect the placement locally (the server reply may not round-trip
            // into Player in this build).
            // Default spot: (Y=+50, centred) at native size.
            Player p = Svc.Player;
            if (p.StuckStickers == null) p.StuckStickers = new List<StuckSticker>();
            // The sticker ID is the key: re-sticking one already in the list updates it in place,
            // so the list never holds the same ID twice.
            StuckSticker ss = p.StuckStickers.FirstOrDefault(sS => sS.ID == sk.ID);
            if (ss != null)
            {
                ss.Position = Svc.GetSingleGridPos(new Vector2(0f, 50f));
                ss.Rotation = 0;
                ss.Size = ProPageSize;
                ss.Layer = layer;
            }
            else
                p.StuckStickers.Add(new StuckSticker(sk.ID, Svc.GetSingleGridPos(new Vector2(0f, 50f)), 0, ProPageSize, layer));
            stkSelID = sk.ID;
            RenderPlacedStickers();
            if (Svc.Toast != null) Svc.Toast.ShowToast("✦ " + T._("Sticker stuck on the card back"));
            done?.Invoke();
        });
    }

    void DetachStickerUITK(StuckSticker sS, Action done = null)
    {
        Svc.UnapplySticker(sS.ID, () =>
        {
            // Remove locally — the server reply doesn't round-trip into Player here.
            Player p = Svc.Player;
            if (p.StuckStickers != null)
                p.StuckStickers = p.StuckStickers.Where(s => s.ID != sS.ID).ToList();
            // The selection is cleared only when it pointed at the removed sticker.
            if (stkSelID == sS.ID) stkSelID = -1;
            RenderPlacedStickers();
            done?.Invoke();
        });
    }

    void DetachAllStickersUITK()
    {
        // The list is read before the confirm prompt, so the server calls go to the stickers that
        // were stuck when the prompt opened.
        List<StuckSticker> stuck = StuckList();
        if (stuck.Count == 0)
        {
            if (Svc.Toast != null) Svc.Toast.ShowToast(T._("No sticker stuck"));
            return;
        }
        Svc.Popup.Show(T._("Remove all"),
            T._("Remove all the stickerz from your card back?"),
            () =>
            {
                // Detach each on the server, then clear the local list and refresh once.
                foreach (StuckSticker s in stuck)
                    Svc.UnapplySticker(s.ID, () => { });
                Player p = Svc.Player;
                if (p.StuckStickers != null) p.StuckStickers.Clear();
                stkSelID = -1;
                RenderPlacedStickers();
            }, null, false);
    }

    #endregion

    #region Sticker UITK popup

    // Giving a TextField / ScrollView keyboard focus makes UIToolkit focus-route
    // every Space key into it, silently swallowing the game's Space key.
    // Drop focus whenever the tab or either modal opens.
    void DropGridFocus()
    {
        if (uiRoot == null) return;
        ((uiRoot.panel?.focusController?.focusedElement as VisualElement) as Focusable)?.Blur();
    }

    // Same pattern as MissionScreen.RaiseDocForPopup — the popup raises the
    // screen's own sorting order above the other UIDocuments.
    void RaiseDocForPopup(bool on)
    {
        if (uiDocument == null) return;
        // colPopupDepth counts nested opens: only the first open saves the current sortingOrder
        // and raises it, and only the close that brings the count back to zero restores it. An
        // unmatched close at depth zero does nothing.
        if (on) { if (colPopupDepth++ == 0) { colSavedOrder = uiDocument.sortingOrder; uiDocument.sortingOrder = COL_POPUP_ORDER; } }
        else if (colPopupDepth > 0 && --colPopupDepth == 0) uiDocument.sortingOrder = colSavedOrder;
    }

    // Full-screen sticker popup: the sticker renders in 3D on a runtime
    // RenderTexture, its details live in the sheet below.
    void ShowStickerPopupUITK(Sticker sk)
    {
        if (uiRoot == null || sk == null) return;
        // Closing first tears down any previous popup, its repaint job and its 3D stage, so a
        // second open never leaves an orphaned camera or RenderTexture behind.
        CloseStickerPopupUITK();
        DropGridFocus();
        RaiseDocForPopup(true);
        Svc.Sfx("sticker_select");

        stickerPopup = NewUI.UITK.E("stk-pop-scrim");
        stickerPopup.AddToClassList("stk-pop-modal");
        stickerPopup.style.opacity = 0f;   // scrim fades like the shared card popup
        VisualElement fading = stickerPopup;
        // Opacity starts at 0 and goes to 1 one tick later so the style change happens after the
        // element is attached, and the fade can play.
        NewUI.UITK.Once(fading, () => fading.style.opacity = 1f, 16);
        // A press anywhere on the scrim closes the popup. The picture's own press handler stops
        // propagation, so grabbing the sticker does not close it.
        stickerPopup.RegisterCallback<PointerDownEvent>(evt => CloseStickerPopupUITK());

        VisualElement zone = NewUI.UITK.E("stk-pop-zone");
        Image stkImg = new Image { scaleMode = ScaleMode.ScaleToFit };
        stkImg.AddToClassList("stk-pop-img");
        if (!sk.Unlocked) stkImg.tintColor = Color.black;
        stkImg.RegisterCallback<GeometryChangedEvent>(_ => AutoSizeStkPopImg(stkImg));
        if (stickerHandlerPrefab != null)
        {
            EnsureStickerStage();
            SpawnStickerInstance(sk);
            stkImg.image = stickerRT;
            // camera render doesn't need uiRoot layout — sync the texture every frame
            stickerRepaint = stkImg.schedule.Execute(() => stkImg.MarkDirtyRepaint()).Every(0);

            if (sk.Unlocked)
            {
                // ── UNLOCKED — drag-to-spin with the same physics as /skill,
                // so a flick keeps the sticker turning whichever way.
                // CollectionCardPopUIToolkit.cs owns the identical Physics pattern. ──
                SpinStickerIn();

                bool draggingS = false;
                float lastX = 0f, lastY = 0f;
                stkImg.RegisterCallback<PointerDownEvent>(evt =>
                {
                    draggingS = true; lastX = evt.position.x; lastY = evt.position.y;
                    stkImg.CapturePointer(evt.pointerId);
                    evt.StopPropagation();
                });
                stkImg.RegisterCallback<PointerMoveEvent>(evt =>
                {
                    if (!draggingS) return;
                    // A new drag stops any running flick spin first, so the pointer takes over
                    // without fighting leftover momentum.
                    if (Physics.IsRunning) Physics.Stop();   // grab wins instantly
                    // 0.45 degrees for each pixel of horizontal drag, so a 200 px drag turns the
                    // sticker 90 degrees.
                    stickerAngle += (evt.position.x - lastX) * 0.45f;
                    ApplyStickerAngle();
                    lastX = evt.position.x; lastY = evt.position.y;
                });
                stkImg.RegisterCallback<PointerUpEvent>(evt =>
                {
                    if (!draggingS) return;
                    draggingS = false; stkImg.ReleasePointer(evt.pointerId);
                    // The release velocity is sent as last minus current x, so a rightward final
                    // move gives a negative value.
                    EndSpin1D(lastX - evt.position.x);   // drag FORWARD = negative = CCW
                });
                // A cancelled pointer ends the spin with zero velocity, so the sticker does not
                // keep spinning after an interrupted gesture.
                stkImg.RegisterCallback<PointerCancelEvent>(_ => { draggingS = false; EndSpin1D(0f); });
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(sk.PictureURL)) LoadRemoteImg(sk.PictureURL, stkImg);
            if (sk.Unlocked)
            {
                // ── FALLBACK (no handler prefab assigned): the old slow ±6°
                // wobble when idle, grabbed-drag feel while pressed. ──
                bool draggingS = false;
                float lastX = 0f;
                float angle = 0f;
                IVisualElementScheduledItem settle = null;
                float t0 = 0f;
                IVisualElementScheduledItem intro = stkImg.schedule.Execute(() =>
                {
                    // The idle wobble runs only while the sticker is neither pressed nor settling:
                    // ±6 degrees, about one full swing every 10.5 s (2π / 0.6).
                    if ((settle == null || !settle.isActive) && !draggingS) stkImg.transform.rotation = Quaternion.Euler(0f, 0f, 6f * Mathf.Sin(Time.time * 0.6f));
                }).Every(0);
                // The wobble job ends once the image leaves the panel, so it stops when the popup
                // closes.
                intro.Until(() => stkImg.panel == null);

                stkImg.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Pressing pauses a settle that is still running, so the drag starts from the
                    // current angle with no jump.
                    draggingS = true; lastX = evt.position.x; settle?.Pause();
                    stkImg.CapturePointer(evt.pointerId);
                    evt.StopPropagation();
                });
                stkImg.RegisterCallback<PointerMoveEvent>(evt =>
                {
                    if (!draggingS) return;
                    // 0.4 degrees per pixel here. The angle adds up over drags and is not reset by
                    // the settle.
                    angle += (evt.position.x - lastX) * 0.4f; lastX = evt.position.x;
                    stkImg.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                });
                stkImg.RegisterCallback<PointerUpEvent>(evt =>
                {
                    draggingS = false; stkImg.ReleasePointer(evt.pointerId);
                    t0 = Time.time;
                    settle = stkImg.schedule.Execute(() =>
                    {
                        // SmoothStep over 0.45 s eases the sticker back to 0 degrees; LerpAngle
                        // takes the shorter way around, e.g. 350 degrees returns by +10 and not
                        // -350.
                        float k = Mathf.SmoothStep(0f, 1f, (Time.time - t0) / 0.45f);
                        stkImg.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.LerpAngle(angle, 0f, k));
                    }).Every(0).Until(() => Time.time - t0 >= 0.45f);
                });
            }
        }
        zone.Add(stkImg);
        stickerPopup.Add(zone);

        // Sticker detail sheet under the picture
        VisualElement stkSheet = NewUI.UITK.E("stk-pop-sheet");
        // Presses inside the sheet stay in the sheet, so they do not reach the scrim and close it.
        stkSheet.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());

        VisualElement skHead = NewUI.UITK.E("ic-head");
        VisualElement skTitle = NewUI.UITK.E("ic-title");
        skTitle.Add(NewUI.UITK.L("ic-name komik", sk.Name));
        skHead.Add(skTitle);
        skHead.Add(NewUI.UITK.CloseBtn(CloseStickerPopupUITK));
        stkSheet.Add(skHead);

        ScrollView skScroll = new ScrollView(ScrollViewMode.Vertical);
        skScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        skScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        skScroll.AddToClassList("stk-pop-body");
        NewUI.UITK.EnableDragScroll(skScroll);
        VisualElement skScrollBody = skScroll.contentContainer;
        stkSheet.Add(skScroll);
        // Locked stickers show how to get them if available, otherwise a fixed not-available text;
        // the real description appears only once unlocked.
        string skDesc = sk.Unlocked ? sk.Description
            : sk.Available ? BradaRio.GenerateLinksWithTag(sk.AvailableDetails)
            : T._("This sticker is not currently available");
        skScrollBody.Add(Block(T._("Description"), skDesc));
        if (sk.Unlocked && !string.IsNullOrEmpty(sk.Source))
        {
            string src = T._("Obtained on {0} from {1}",
                AcuteUtils.GetDateTimeFromTimestamp((long)sk.UnlockTime).ToString(System.Globalization.CultureInfo.CurrentCulture), sk.Source);
            if (!string.IsNullOrEmpty(sk.SourceDetails)) src += " (" + sk.SourceDetails + ")";
            skScrollBody.Add(NewUI.UITK.L("tiny t3", src));
        }

        if (sk.Unlocked)
        {
            // Stick / Unstick the sticker on your card back.
            bool stkStuck = Svc.Player != null && Svc.Player.IsStickerStuck(sk.ID);
            Label stkBtn = NewUI.UITK.Btn(stkStuck ? "btn block" : "btn block primary",
                stkStuck ? T._("Unstick") : T._("Stick it!"), null);
            NewUI.UITK.OnClick(stkBtn,
                () => { if (stkStuck) DetachStickerUITK(sk.GetAsStuckSticker()); else StickStickerUITK(sk); CloseStickerPopupUITK(); });
            skScrollBody.Add(stkBtn);

            // Pin to Showcase
            Label pinBtn = null;
            pinBtn = NewUI.UITK.Btn("btn block", "\uF08D …", () => TogglePinSticker(sk, pinBtn));
            skScrollBody.Add(pinBtn);
            RefreshStickerPinBtn(pinBtn, sk);
            // The button first shows the cached state, then updates when a fresh showcase list
            // arrives. The null check skips the update if the popup closed in between.
            Svc.GetShowcase(items =>
            {
                showcaseCache = items ?? new List<ShowcaseItem>();
                if (stickerPopup != null) RefreshStickerPinBtn(pinBtn, sk);
            });
        }

        stickerPopup.Add(stkSheet);
        uiRoot.Add(stickerPopup);
    }

    // "Pin to Showcase" / "Remove from Showcase", with the `primary`
    // class while the sticker is pinned.
    void RefreshStickerPinBtn(Label pinBtn, Sticker sk)
    {
        // Contains depends on ShowcaseItem equality; the pinned state is correct only if
        // GetAsShowcaseItem yields an item equal to the server's.
        bool pinned = showcaseCache.Contains(sk.GetAsShowcaseItem());
        pinBtn.text = pinned ? T._("Remove from Showcase") : T._("Pin to Showcase");
        pinBtn.EnableInClassList("primary", pinned);
    }

    // Toggle a sticker's Showcase state right in the popup: add or remove,
    // then keep the local cache — and this button — in sync with the server.
    void TogglePinSticker(Sticker sk, Label pinBtn)
    {
        ShowcaseItem item = sk.GetAsShowcaseItem();
        if (showcaseCache.Contains(item))
            Svc.RemoveFromShowcase(showcaseCache.Find(s => s.Equals(item)), () =>
                Svc.GetShowcase(list => { showcaseCache = list ?? new List<ShowcaseItem>(); if (stickerPopup != null) RefreshStickerPinBtn(pinBtn, sk); }));
        else
            Svc.AddToShowcase(item, () =>
                Svc.GetShowcase(list => { showcaseCache = list ?? new List<ShowcaseItem>(); if (stickerPopup != null) RefreshStickerPinBtn(pinBtn, sk); }));
    }

    void CloseStickerPopupUITK()
    {
        if (stickerRepaint != null) { stickerRepaint.Pause(); stickerRepaint = null; }
        if (stickerPopup != null)
        {
            stickerPopup.RemoveFromHierarchy();
            stickerPopup = null;
            // This call sits inside the null check so that only a popup that was really open
            // lowers the depth counter; a repeated close cannot drive it below the matching opens.
            RaiseDocForPopup(false);
        }
        ReleaseStickerStage();
    }

    // ── Sticker 3D popup stage (runtime RenderTexture) ──

    // Same shape as CollectionSkillViewUIToolkit.Ensure3DStage, sized for the
    // sticker window — square, it's a window not a card.
    void EnsureStickerStage()
    {
        if (stickerCam == null)
        {
            GameObject camGo = new GameObject("StickerPopupCam");
            camGo.transform.SetParent(uitkHandlerRoot != null ? uitkHandlerRoot : transform, false);
            // The camera is placed 4000 units off to the side and culls to ISO_LAYER only, so it
            // sees the sticker and not the scene.
            camGo.transform.localPosition = new Vector3(4000f, 0f, 0f);
            camGo.transform.localRotation = Quaternion.identity;
            stickerCam = camGo.AddComponent<Camera>();
            stickerCam.clearFlags = CameraClearFlags.SolidColor;
            // A transparent clear colour lets the UI behind show through around the sticker.
            stickerCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            stickerCam.cullingMask = 1 << ISO_LAYER;
            stickerCam.orthographic = false;
            stickerCam.fieldOfView = 30f;   // telephoto — flat, shallow depth
            stickerCam.nearClipPlane = 0.05f;
            stickerCam.farClipPlane = 50f;
        }
        if (stickerRT == null)
        {
            // Square window for the sticker.
            stickerRT = NewUI.UITK.StageRT(512, 512);
            stickerRT.Create();
        }
        NewUI.UITK.AimStage(stickerCam, stickerRT);
    }

    void SpawnStickerInstance(Sticker sk)
    {
        DestroyStickerInstance();
        // The instance is a child of the camera, set stickerCamDist in front of it, so it stays
        // framed wherever the camera sits.
        stickerInstance = Instantiate(stickerHandlerPrefab, stickerCam.transform, false);
        // The layer is set on every child; any child left on another layer would not be drawn by
        // the culled camera.
        SetLayerRecursively(stickerInstance, ISO_LAYER);
        stickerInstance.transform.localPosition = new Vector3(0f, 0f, stickerCamDist);
        stickerInstance.transform.localRotation = Quaternion.identity;
        // skin for the sticker being inspected (front shown — no flip on open)
        RewardStickerHandlerPrefab handler = stickerInstance.GetComponent<RewardStickerHandlerPrefab>();
        if (handler != null) handler.SetSticker(sk, false);
        StickerPrefab stickerChild = stickerInstance.GetComponentInChildren<StickerPrefab>(true);
        // Spin and scale go to the inner StickerPrefab when there is one, otherwise to the root.
        stickerSpinT = stickerChild != null ? stickerChild.transform : stickerInstance.transform;
        // same phase the skill popup uses — see the physics comment in EndSpin1D
        stickerAngle = 0f;
        stickerZoomed = false;
        stickerSpinT.localRotation = Quaternion.identity;
        // Native size — no fit-to-window rescale.
        stickerSpinT.localScale = Vector3.one * stickerChildScale;
    }

    // Pop-in: start slightly smaller and scale up with an overshoot.
    void SpinStickerIn()
    {
        if (stickerSpinT == null) return;
        CancelStickerTweens();
        stickerSpinT.localRotation = Quaternion.identity;
        // Starting at 80% lets easeOutBack overshoot a little and settle at full size after 0.4 s.
        stickerSpinT.localScale = Vector3.one * stickerChildScale * 0.8f;
        LeanTween.scale(stickerSpinT.gameObject, Vector3.one * stickerChildScale, 0.4f).setEase(LeanTweenType.easeOutBack);
    }

    // The sticker picture stays square (the render texture is), as large as its zone allows.
    void AutoSizeStkPopImg(Image img)
    {
        VisualElement zone = img.parent;
        if (zone == null) return;
        float side = Mathf.Floor(Mathf.Min(zone.resolvedStyle.width, zone.resolvedStyle.height));
        if (float.IsNaN(side) || side <= 0f) return;
        // Only a real change is written, so the next GeometryChangedEvent stops here.
        if (Mathf.Approximately(img.resolvedStyle.width, side) && Mathf.Approximately(img.resolvedStyle.height, side)) return;
        img.style.width = side;
        img.style.height = side;
    }

    // The drag's angle turns the sticker on its vertical axis (localEulerAngles.y).
    void ApplyStickerAngle()
    {
        if (stickerSpinT != null) stickerSpinT.localRotation = Quaternion.Euler(0f, stickerAngle, 0f);
    }

    // Flick of the sticker: the release move (px, last minus current x) keeps it turning at the
    // drag's 0.45 degrees per pixel and frame, friction slows it, then it settles face front.
    const float STICKER_SPIN_FRICTION = 2.5f;   // per second (exponential)
    const float STICKER_SPIN_MIN = 40f;         // degrees per second under which the spin settles
    void EndSpin1D(float releasePx)
    {
        Physics.Stop();
        float w = -releasePx * 0.45f * 60f;
        float last = Time.realtimeSinceStartup;
        if (stickerPopup != null && Mathf.Abs(w) >= STICKER_SPIN_MIN)
            Physics.Run(stickerPopup, () =>
            {
                float now = Time.realtimeSinceStartup, dt = now - last; last = now;
                stickerAngle += w * dt;
                w *= Mathf.Exp(-STICKER_SPIN_FRICTION * dt);
                ApplyStickerAngle();
                if (Mathf.Abs(w) >= STICKER_SPIN_MIN && stickerSpinT != null) return true;
                SettleSticker();
                return false;
            });
        else SettleSticker();
    }

    void SettleSticker()
    {
        SettleStickerRotation();
        stickerAngle = 0f;
    }

    // The running flick of the sticker popup, one per view.
    sealed class SpinPhysics
    {
        IVisualElementScheduledItem tick;
        public bool IsRunning { get { return tick != null; } }
        public void Stop() { if (tick != null) tick.Pause(); tick = null; }
        // step runs every frame until it returns false or the host leaves the panel.
        public void Run(VisualElement host, Func<bool> step)
        {
            Stop();
            IVisualElementScheduledItem own = null;
            own = tick = host.schedule.Execute(() => { if (host.panel == null || !step()) { own.Pause(); if (tick == own) tick = null; } }).Every(0);
        }
    }
    readonly SpinPhysics Physics = new SpinPhysics();

    void SettleStickerRotation()
    {
        if (stickerSpinT == null) return;
        CancelStickerTweens();
        GameObject go = stickerSpinT.gameObject;
        Quaternion from = stickerSpinT.localRotation;
        LeanTween.value(go, 0f, 1f, DeckFlySeconds)
            .setEase(LeanTweenType.easeOutCubic)
            .setOnUpdate((float k) => { if (stickerSpinT != null) stickerSpinT.localRotation = Quaternion.Slerp(from, Quaternion.identity, k); });
    }

    // Stop the pop and any settle tween on the sticker; safe when none is running.
    void CancelStickerTweens()
    {
        if (stickerSpinT != null) LeanTween.cancel(stickerSpinT.gameObject);
    }

    // ── Tween curves ──
    static float EaseOutBack(float k)
    {
        // At k=0 this gives 0 and at k=1 it gives 1; in between the value passes 1 before coming
        // back.
        float c1 = 1.70158f, c3 = 2.70158f;   // ~10% overshoot, settles by k=1
        k -= 1f;
        return k * k * (c3 * k + c1) + 1f;
    }

    static float EaseOutCubic(float k) { k -= 1f; return k * k * k + 1f; }

    void DestroyStickerInstance()
    {
        CancelStickerTweens();
        if (stickerInstance != null) { Destroy(stickerInstance); stickerInstance = null; }
        stickerSpinT = null;
    }

    void ReleaseStickerStage()
    {
        DestroyStickerInstance();
        if (stickerCam != null)
        {
            // The camera is detached from the texture before either is destroyed, so it never
            // renders into a released RenderTexture.
            stickerCam.targetTexture = null;
            Destroy(stickerCam.gameObject);
            stickerCam = null;
        }
        if (stickerRT != null)
        {
            // Release frees the GPU memory; Destroy removes the asset object itself.
            stickerRT.Release();
            Destroy(stickerRT);
            stickerRT = null;
        }
    }

    // Filled info block in the sheet (optional title + text)
    VisualElement Block(string title, string text)
    {
        VisualElement block = NewUI.UITK.E("ic-block");
        if (!string.IsNullOrEmpty(title)) block.Add(NewUI.UITK.L("ttl", title));
        block.Add(NewUI.UITK.TextOrRich("txt", text ?? "", 14));   // auto-upgrades to rich text when description has <b>/<size>
        return block;
    }

    #endregion

    #region SHOWCASE tab

    // Showcase editor: the displayed cards and stickers in a grid; drag a cell,
    // ✕ removes one.
    void RenderShowcaseTab()
    {
        // gridBodies is cleared and refilled with this scroll view so it holds only the current
        // tab's body.
        gridBodies.Clear();

        ScrollView showcaseScroll = new ScrollView(ScrollViewMode.Vertical);
        showcaseScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        showcaseScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        showcaseScroll.style.flexGrow = 1;
        showcaseScroll.style.minHeight = 0;
        NewUI.UITK.EnableDragScroll(showcaseScroll);
        scScroll = showcaseScroll;                            // drop focus before 3D
        VisualElement scBody = showcaseScroll.contentContainer;
        scBody.AddToClassList("showcase-body");
        gridBodies.Add(showcaseScroll);

        scBody.Add(NewUI.UITK.L("acc-quote", T._("Compose your Showcase to display it on your profile.")));

        VisualElement showHead = NewUI.UITK.E("sec-h");
        showHead.Add(NewUI.UITK.L("h3", T._("Displayed")));
        scBody.Add(showHead);
        showcaseGridEl = NewUI.UITK.E("cgrid sc-grid");
        scBody.Add(showcaseGridEl);
        showcaseGridEl.Add(NewUI.UITK.L("tiny t3 center", "…"));
        // non-blocking fetch; the grid is built when the reply arrives
        Svc.GetShowcase(items =>
        {
            // The reply is ignored if the body has left the panel, so a late answer never builds
            // into a closed screen.
            if (scBody.panel == null) return;   // screen closed meanwhile
            // Order straight from the response's index; ties keep server order.
            showcaseItems = (items ?? new List<ShowcaseItem>()).OrderBy(it => it.Index).ToList();
            BuildShowcaseGrid();
        });

        scBody.Add(NewUI.UITK.L("tiny t3", T._("Drag a card to reorder. To add: open a card from the Album and tap \uF08D, or pin a sticker.")));
    }

    // Rebuild the showcase cells in the grid.
    void BuildShowcaseGrid()
    {
        if (showcaseGridEl == null) return;
        // The old 3D handlers are released before Clear; removing only the cells would leave their
        // card objects and stage slots behind.
        ClearShowcaseHandlers();
        showcaseGridEl.Clear();
        if (showcaseItems.Count == 0)
        {
            showcaseGridEl.Add(NewUI.UITK.L("tiny t3 center", T._("Nothing displayed.")));
            return;
        }
        for (int i = 0; i < showcaseItems.Count; i++)
        {
            ShowcaseItem it = showcaseItems[i];
            VisualElement cell = NewUI.UITK.E("cc-sc cc-sc--ped");
            // Let the 3D card stage drive the cell height.
            NewUI.UITK.Card3D.DriveCellHeight(cell);
            cell.userData = i;
            Dictionary<string, object> data = (Dictionary<string, object>)it.ItemData;
            // A missing dictionary or key gives type 0 and id 0, so the item goes to the card
            // branch and draws no card if id 0 is not owned.
            int idType = data != null && data.TryGetValue("idType", out object idTypeObj) ? Convert.ToInt32(idTypeObj) : 0;
            int id = data != null && data.ContainsKey("id") ? Convert.ToInt32(data["id"]) : 0;
            if (idType == 2) // ShowcaseType.STICKER
            {
                VisualElement img = NewUI.UITK.E("stk-img");
                img.style.flexGrow = 1;
                img.style.width = Length.Percent(100);
                img.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
                if (st_url(id, out string stUrl)) LoadRemoteImg(stUrl, img);
                cell.Add(img);
                NewUI.ShowcaseTilesUITK.StickerPedestal(cell, img);   // flat ped disc under the sticker
            }
            else
            {
                Svc.Owned.TryGetValue(id, out Card crd);
                if (crd != null)
                {
                    cell.AddToClassList("cc-sc-3d");      // pedestal rim + edge-on card frame
                    // full size + state so the frame matches the album cell
                    int lvl = data != null && data.ContainsKey("level") ? Convert.ToInt32(data["level"]) : crd.LevelMax;
                    // A stored level of zero or less falls back to the card's maximum level.
                    if (lvl <= 0) lvl = crd.LevelMax;
                    string stt = data != null && data.ContainsKey("state") ? Convert.ToString(data["state"]) : "";
                    int srn = data != null && data.ContainsKey("serial") ? Convert.ToInt32(data["serial"]) : 0;
                    GameObject go = Instantiate(cardPrefab, uitkHandlerRoot, false);
                    CollectionCardHandlerPrefab h = go.GetComponent<CollectionCardHandlerPrefab>();
                    h.SetCard(new CardInCollection(crd, lvl, stt, srn), false);   // showcase never shows level-stars
                    foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                        if (t.name == "Sprite-CurrentBoost") t.gameObject.SetActive(false);
                    showcaseHandlers.Add(new ScHandler { Cell = cell, Handler = h });
                    gridStage.Attach(cell, h);   // one RT + cam for all tiles
                    gridStage.AddPedestal(cell);   // flat ped disc under every card
                }
            }
            Label rm = NewUI.UITK.L("cc-rm", "\uF00D");
            // A per-iteration copy keeps each ✕ button tied to its own item.
            ShowcaseItem item = it;
            // The whole tab is rebuilt after a removal; the indexes saved in userData would
            // otherwise be out of date.
            NewUI.UITK.OnClick(rm, () => Svc.RemoveFromShowcase(item, RenderShowcaseTab));   // re-render to close the gap
            cell.Add(rm);
            EnableShowcaseDrag(cell);
            showcaseGridEl.Add(cell);
        }
    }

    // Drop the showcase's 3D cards (a re-render, or the popup leaving).
    void ClearShowcaseHandlers()
    {
        foreach (ScHandler sh in showcaseHandlers)
        {
            gridStage?.Detach(sh.Cell, null);
            if (sh.Handler != null) Destroy(sh.Handler.gameObject);
        }
        showcaseHandlers.Clear();
        gridStage?.ReleaseWindow();
    }

    // Sticker picture_url from the cached sticker list (no network here).
    bool st_url(int id, out string url)
    {
        url = null;
        if (Svc.Stickers != null && Svc.Stickers.TryGetValue(id, out Sticker s))
        {
            url = s.PictureURL;
            return !string.IsNullOrEmpty(url);
        }
        return false;
    }

    // Press on a showcase cell and drag; the visual nudge is reset when the
    // drag ends, is cancelled or loses capture.
    void EnableShowcaseDrag(VisualElement cell)
    {
        bool moved = false;
        Vector2 startPos = Vector2.zero;
        cell.RegisterCallback<PointerDownEvent>(evt =>
        {
            moved = false; startPos = evt.position;
            cell.CapturePointer(evt.pointerId); evt.StopPropagation();
        });
        cell.RegisterCallback<PointerMoveEvent>(evt =>
        {
            // 400 is 20 squared: moving more than 20 px from the press point marks the gesture as
            // a drag.
            if (((Vector2)evt.position - startPos).sqrMagnitude > 400f) moved = true;
        });
        cell.RegisterCallback<PointerUpEvent>(evt =>
        {
            cell.ReleasePointer(evt.pointerId);
            // A tap that stays within 20 px leaves the offsets alone; only a real drag resets
            // them.
            if (moved) { cell.style.left = 0; cell.style.top = 0; }   // real drag ended — reset the visual nudge
        });
        cell.RegisterCallback<PointerCancelEvent>(_ => { cell.style.left = 0; cell.style.top = 0; });
        // Capture taken by something else (the ScrollView recogniser) → clear
        // the nudge, or the cell stays stuck out of place.
        cell.RegisterCallback<PointerCaptureOutEvent>(_ => { cell.style.left = 0; cell.style.top = 0; });
    }

    // Screen position of a grid cell's layout origin.
    Vector2 ShowcaseCellLayoutOrigin(VisualElement cell) =>
        showcaseGridEl.worldBound.position + new Vector2(cell.layout.x, cell.layout.y);

    #endregion
}
