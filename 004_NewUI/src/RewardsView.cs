/*
 * Runs a rewards popup that reveals won rewards one at a time, sometimes after a pack is cut open,
 * and then shows a summary. It has two front ends: a UI Toolkit overlay, used whenever a
 * UIDocument is assigned, and a uGUI path used otherwise. A lazily created presenter holds the
 * reward list, reveal index, auto mode, pack value and closing state. This view asks the presenter
 * what each tap may do and turns its change events into label tweens. ShowRewards calls
 * LoadRewards to spawn 3D reward objects stacked in depth; a swipe, held key or legacy slider
 * opens the pack through OnSlidePack. Each tap or auto timer runs ShowNextReward until the
 * summary, and OnAfterSummary animates the close before Hide.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.RewardsScreen;
/// <summary>
/// Also acts as the host for the platform composition, which receives this instance in
/// CreateComposition and can call back into it through the interface.
/// </summary>
public class RewardsView : MonoBehaviour, IRewardsViewCompositionHost
{
    /// <summary>
    /// Explicit interface member that forwards to the public OnNotifications, so a composition call
    /// takes the same path as any other caller.
    /// </summary>
    void IRewardsViewCompositionHost.OnNotifications() => OnNotifications();
    [Header("UI Toolkit")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private StyleSheet uiTheme;
    [SerializeField] private Sprite uiBackgroundSprite;
    /// <summary>
    /// Width-to-height ratio of the face-down card back: SizeFaceDownBack multiplies a height by it
    /// to get the width, and divides a width cap by it to turn that cap into a height.
    /// </summary>
    const float FaceDownAspect = 0.71428573f;
    /// <summary>
    /// Prefers the CardsDB collection entry with the same ID and falls back to the reward card
    /// itself when the database instance is missing or lacks that ID; the info card is then opened
    /// with empty strings, zero and false as passed here.
    /// </summary>
    static void ShowSummaryCard(CardInReward card)
    {
        Card summaryCard = CardsDB.Instance != null && CardsDB.Instance.CollectionCards.ContainsKey(card.ID)
            ? CardsDB.Instance.CollectionCards[card.ID] : card;
        InfoCardView.Instance.ShowCardInfos(summaryCard, "", 0, "", false);
    }
    /// <summary>
    /// Height is the smaller of 43% of the panel height and the height whose width would be 67% of
    /// the panel width. For 1080x1920: min(825.6, 1013.0) = 825.6, width about 589.7. For
    /// 1920x1080: min(464.4, 1801.0) = 464.4, width about 331.7. A zero or negative size (before
    /// layout) is skipped.
    /// </summary>
    static void SizeFaceDownBack(VisualElement back, Rect screen)
    {
        if (screen.height <= 0f || screen.width <= 0f) return;
        float h = Mathf.Min(0.43f * screen.height, 0.67f * screen.width / FaceDownAspect);
        back.style.height = h;
        back.style.width = h * FaceDownAspect;
    }
    bool UseUITK => uiDocument != null;

    IRewardsViewComposition composition;
    /// <summary>
    /// Created on first access for the platform reported by UiPlatforms.Current and then cached;
    /// BuildRewardsUITK is the first reader, when it asks for the summary footer buttons.
    /// </summary>
    IRewardsViewComposition Composition =>
        composition ?? (composition = CreateComposition(NewUI.UiPlatforms.Current()));
    IRewardsViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IRewardsViewCompositionHost, IRewardsViewComposition>(p, this);
    VisualElement uiRoot, uiTopBar, uiActions, pvWrap, summaryScrim, summarySheet;
    VisualElement dimOverlay, tapCatcher, slideControl, faceDown;
    ScrollView summaryBody;
    Label uiPackValue, uiAutoBtn;
    // Copy-count tag placed at the top-right of the face-up reward card, tracked every frame.
    Label revealCopies;
    RewardCardHandlerPrefab revealCopiesFor;
    IVisualElementScheduledItem revealCopiesTrack;
    UnityEngine.UIElements.Image rt3d;                    // 3D render of the revealed card
    RenderTexture rewardRT;
    IVisualElementScheduledItem rtRepaint;
    /// <summary>
    /// Delay before the copies tag pops in after a card is revealed, in milliseconds, compared
    /// against the scheduler's clock through UITK.Once.
    /// </summary>
    const long RevealCopiesDelayMs = 750L;
    /// <summary>
    /// Duration of the summary total's count-up, in milliseconds, passed to CountUp.
    /// </summary>
    const long SummaryCountUpMs = 700L;

    // Summary 3D stage: one showcase card per unique card of the reward summary.
    class SummaryStageHost : MonoBehaviour { }
    /// <summary>
    /// Persistent GameObject that owns the summary Card3DStage; when Unity reports it destroyed,
    /// SummaryStage builds a new host and drops the old stage.
    /// </summary>
    SummaryStageHost summaryStageHost;
    NewUI.Card3DStage summaryStage;
    const float SUMMARY_ISO_OFFSET = 42000f;
    /// <summary>
    /// Created once per overlay build. slideDecay runs every tick but does nothing unless
    /// slideDecaying is set; bgDimTicker and faceDownPulse start paused and are resumed by
    /// ResetBackgroundDim and SetFaceDownUITK.
    /// </summary>
    IVisualElementScheduledItem slideDecay, bgDimTicker, faceDownPulse;
    /// <summary>
    /// Swipe progress in the 0..1 range; any value above 0.8 commits the pack opening in
    /// SetSlideFromPointer and TickPackOpenHold.
    /// </summary>
    float slideValue;
    bool slideDecaying;
    bool rewardsUIBuilt;
    /// <summary>
    /// Overlay opacity reached at a full swipe, so a half swipe gives 0.5 × 0.72 = 0.36.
    /// </summary>
    const float SwipeMaxDim = 0.72f;
    /// <summary>
    /// Resting overlay opacity once the pack is open; the pulse subtracts from it.
    /// </summary>
    const float OpenedDim = 0.9f;
    /// <summary>
    /// Must equal the 50 ms interval of bgDimTicker, because BackgroundDimTick advances its timers
    /// by this fixed step rather than by measured time.
    /// </summary>
    const float DimTickSeconds = 0.05f;
    /// <summary>
    /// Once true, BackgroundDimTick owns the overlay opacity and UpdateSlideVisual stops writing
    /// it.
    /// </summary>
    bool packOpenedDim;
    float bgDimCurrent, bgDimPulse;
    /// <summary>
    /// Pulse state: while pulseDuration is zero the tick counts pulseWait down; while it is
    /// positive, pulseTimer grows toward pulseDuration and the pulse plays.
    /// </summary>
    float pulseTimer, pulseDuration, pulseAmplitude, pulseWait;
    /// <summary>
    /// Panel the document used before it joined an open sheet panel; RestoreOwnPanel hands it back
    /// to LeaveSheetPanel, which takes it by ref.
    /// </summary>
    PanelSettings panelBeforeHost;
    NewUI.LayerMount layerMount;

    /// <summary>
    /// The cancel handler applies only while the overlay is built and the UI Toolkit path is
    /// active. When the summary sheet carries the "on" class it closes the summary; otherwise it
    /// skips the opening, which OnSkipOpening ignores while a pack is still unopened.
    /// </summary>
    private void RegisterCancelUITK()
    {
        NewUI.UICancel.Register(this, () => rewardsUIBuilt && UseUITK,
            () => { if (summarySheet != null && summarySheet.ClassListContains("on")) OnAfterSummary(); else OnSkipOpening(); }, 130);
    }
    private void UnregisterCancelUITK() => NewUI.UICancel.Unregister(this);

    #region UI Toolkit overlay
    /// <summary>
    /// Builds the whole overlay once per enable cycle. Elements added later draw above earlier
    /// ones, so the tap catcher covers the 3D render and the face-down stage, while the slide
    /// control, top bar and summary sheet sit above the tap catcher.
    /// </summary>
    private void BuildRewardsUITK()
    {
        if (rewardsUIBuilt) return;
        uiRoot = uiDocument.rootVisualElement;
        // Rebuilds from an empty root, because OnDisable clears rewardsUIBuilt and the next show
        // must not stack a second copy of the overlay.
        uiRoot.Clear();
        if (uiTheme != null && !uiRoot.styleSheets.Contains(uiTheme)) uiRoot.styleSheets.Add(uiTheme);
        PlatformStyles.Add(uiRoot);
        uiRoot.AddToClassList("root"); uiRoot.AddToClassList("topbar-root"); uiRoot.AddToClassList("gp-root");
        // The root ignores picking, so only children switched to PickingMode.Position take pointer
        // input.
        uiRoot.pickingMode = PickingMode.Ignore;

        var scrim = NewUI.UITK.E("rw-scrim");
        if (uiBackgroundSprite != null)
        {
            scrim.style.backgroundImage = new StyleBackground(uiBackgroundSprite);
            scrim.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        }
        uiRoot.Add(scrim);

        dimOverlay = NewUI.UITK.E("rw-dim");
        dimOverlay.pickingMode = PickingMode.Ignore;
        dimOverlay.style.opacity = 0f;
        uiRoot.Add(dimOverlay);

        // The reveal camera's render texture is shown here with crop scaling; it ignores picking,
        // so taps pass through to the tap catcher above it.
        rt3d = new UnityEngine.UIElements.Image { scaleMode = ScaleMode.ScaleAndCrop };
        rt3d.AddToClassList("rw-3d");
        rt3d.pickingMode = PickingMode.Ignore;
        uiRoot.Add(rt3d);

        // Face-down stage: shown while the reward still lies face down.
        faceDown = NewUI.UITK.E("rw-facedown");
        faceDown.pickingMode = PickingMode.Ignore;
        var back = NewUI.UITK.E("rw-fd-back");
        back.pickingMode = PickingMode.Ignore;
        var backTex = Resources.Load<Sprite>("UITK/CardBackBasic");
        if (backTex != null) back.style.backgroundImage = new StyleBackground(backTex);
        faceDown.Add(back);
        // The card back is resized on every geometry change of the stage, so it follows rotations
        // and window resizes.
        faceDown.RegisterCallback<GeometryChangedEvent>(e => SizeFaceDownBack(back, e.newRect));
        var hint = NewUI.UITK.L("rw-fd-hint komik", T._("Tap to continue"));
        hint.pickingMode = PickingMode.Ignore;
        faceDown.Add(hint);
        faceDown.style.display = DisplayStyle.None;
        uiRoot.Add(faceDown);
        // Continuous pulse in unscaled time.
        faceDownPulse = faceDown.schedule.Execute(() =>
        {
            // The scale swings between 0.96 and 1.04 and the hint opacity between 0.30 and 1.00,
            // about once every 1.57 s (2π/4), driven by unscaled time so it keeps moving when time
            // scale is zero.
            float s = 1f + 0.04f * Mathf.Sin(Time.unscaledTime * 4f);
            back.style.scale = new StyleScale(new UnityEngine.UIElements.Scale(new Vector3(s, s, 1f)));
            hint.style.opacity = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f);
        }).Every(16);
        // Stays paused until SetFaceDownUITK(true) shows the stage.
        faceDownPulse.Pause();

        revealCopies = NewUI.UITK.L("cc-copies cc-copies--corner rw-copies komik", "");
        revealCopies.pickingMode = PickingMode.Ignore;
        revealCopies.style.display = DisplayStyle.None;
        uiRoot.Add(revealCopies);
        // Every(0) runs on each scheduler update, so the tag can follow the moving 3D card; it
        // stays paused until ShowRevealCopiesUITK resumes it.
        revealCopiesTrack = revealCopies.schedule.Execute(TrackRevealCopies).Every(0);
        revealCopiesTrack.Pause();

        tapCatcher = NewUI.UITK.E("rw-tap");    // whole screen advances the reveal
        // Takes clicks across the whole screen; ShowSummaryUITK switches it to Ignore while the
        // sheet is open, and HideSummaryUITK switches it back.
        tapCatcher.pickingMode = PickingMode.Position;
        NewUI.UITK.OnClick(tapCatcher, OnTouch);
        uiRoot.Add(tapCatcher);

        // The slide control is built with its pointer handlers before it is added, so slideControl
        // is never null once the overlay exists.
        BuildSlideControl();
        uiRoot.Add(slideControl);

        uiTopBar = NewUI.UITK.E("rw-top");
        uiActions = NewUI.UITK.E("rw-actions");
        uiAutoBtn = NewUI.UITK.Btn("btn sm", T._("Automatic"), () => OnAutoOpen());
        uiActions.Add(uiAutoBtn);
        uiActions.Add(NewUI.UITK.Btn("btn sm", T._("Skip"), OnSkipOpening));
        uiTopBar.Add(uiActions);

        pvWrap = NewUI.UITK.E("rw-pv-wrap ur-skin");
        pvWrap.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 24f));
        uiPackValue = NewUI.UITK.L("rw-pv komik", "0");
        pvWrap.Add(uiPackValue);
        uiTopBar.Add(pvWrap);
        uiRoot.Add(uiTopBar);
        // Keeps the top bar 8 px below the safe-area top each time the root's geometry changes.
        uiRoot.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            NewUI.UITK.GetSafeArea(uiRoot, out float st, out _);
            uiTopBar.style.top = st + 8;
        });
        summaryScrim = NewUI.UITK.E("scrim");
        uiRoot.Add(summaryScrim);
        summarySheet = NewUI.UITK.E("sheet gp-sheet msg-sheet rw-sum ur-skin");
        summarySheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head");
        var titleWrap = NewUI.UITK.E("fa-title-row"); titleWrap.style.flexGrow = 1f;
        titleWrap.Add(NewUI.UITK.L("h3 komik rw-sum-title", T._("Rewards")));
        head.Add(titleWrap);
        head.Add(NewUI.UITK.CloseBtn(OnAfterSummary));
        summarySheet.Add(head);
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexGrow = 1f; scroll.style.minHeight = 0f;
        scroll.contentContainer.AddToClassList("sheet-content");
        // Swiping the summary sheet away closes it through OnAfterSummary, the same as the close
        // and Ok buttons.
        NewUI.UITK.EnableSheetSwipe(scroll, summarySheet, OnAfterSummary);
        summaryBody = scroll;
        summarySheet.Add(scroll);
        var sumFoot = NewUI.UITK.E("msg-footer flt-actions");
        // The platform composition adds its own footer buttons before the Ok button is appended.
        Composition.AddSummaryFooterButtons(sumFoot);
        sumFoot.Add(NewUI.UITK.Btn("gbtn", T._("Ok"), OnAfterSummary));
        summarySheet.Add(sumFoot);
        uiRoot.Add(summarySheet);

        // Marks the render image dirty on every update, so frames the camera writes into the
        // render texture keep showing.
        rtRepaint = rt3d.schedule.Execute(() => rt3d.MarkDirtyRepaint()).Every(0);
        slideDecay = uiRoot.schedule.Execute(SlideDecayTick).Every(0);
        bgDimTicker = uiRoot.schedule.Execute(BackgroundDimTick).Every(50);
        bgDimTicker.Pause();
        rewardsUIBuilt = true;
    }

    /// <summary>
    /// Keeps one render texture matching the current screen size with a 24-bit depth buffer. On a
    /// size change the camera is detached from the old texture before that texture is released and
    /// destroyed. Each side is at least 2 px.
    /// </summary>
    private void EnsureRewardRT()
    {
        if (rewardRT != null && rewardRT.width == Screen.width && rewardRT.height == Screen.height) return;
        if (rewardRT != null)
        {
            if (camera != null && camera.targetTexture == rewardRT) camera.targetTexture = null;
            rewardRT.Release(); Destroy(rewardRT);
        }
        rewardRT = new RenderTexture(Mathf.Max(2, Screen.width), Mathf.Max(2, Screen.height), 24);
        rewardRT.Create();
    }

    /// <summary>
    /// Order matters: the panel is adopted before the overlay is built and mounted, and the render
    /// texture exists before the camera is pointed at it. With a pack, the swipe control shows and
    /// the action buttons wait for the reveal. Without one, the dim pulse starts at once and the
    /// face-down stage waits for the first tap.
    /// </summary>
    void ShowChromeUITK(bool hasPack)
    {
        if (!UseUITK) return;
        AdoptSheetPanel();
        BuildRewardsUITK();
        MountRewardsLayer();
        EnsureRewardRT();
        if (camera != null) camera.targetTexture = rewardRT;
        rt3d.image = rewardRT;
        if (cardPackOpeningSlider != null) cardPackOpeningSlider.gameObject.SetActive(false);
        uiTopBar.style.display = DisplayStyle.Flex;
        pvWrap.style.display = hasPack ? DisplayStyle.Flex : DisplayStyle.None;
        slideValue = 0f; slideDecaying = false;
        ResetBackgroundDim();
        // Setting this before UpdateSlideVisual makes that call a no-op, so the dim ticker alone
        // drives the overlay when there is no pack to swipe.
        if (!hasPack) packOpenedDim = true;
        UpdateSlideVisual();
        slideControl.style.display = hasPack ? DisplayStyle.Flex : DisplayStyle.None;
        uiActions.style.display = hasPack ? DisplayStyle.None : DisplayStyle.Flex;
        tapCatcher.pickingMode = PickingMode.Position;
        HideSummaryUITK(true);
        SetFaceDownUITK(!hasPack);
    }
    /// <summary>
    /// Shows or hides the face-down stage and runs its pulse only while it is visible; before the
    /// overlay is built it does nothing.
    /// </summary>
    void SetFaceDownUITK(bool on)
    {
        if (faceDown == null) return;
        faceDown.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) faceDownPulse.Resume(); else faceDownPulse.Pause();
    }
    void ShowRevealChromeUITK()
    {
        if (uiActions != null) uiActions.style.display = DisplayStyle.Flex;
    }
    /// <summary>
    /// Detaches the camera first so it never renders into a destroyed texture, then clears the
    /// image so the overlay holds no dangling reference.
    /// </summary>
    void ReleaseRewardRT()
    {
        if (camera != null && rewardRT != null && camera.targetTexture == rewardRT) camera.targetTexture = null;
        if (rewardRT != null) { rewardRT.Release(); Destroy(rewardRT); rewardRT = null; }
        if (rt3d != null) rt3d.image = null;
    }

    /// <summary>
    /// The pointer is captured on press, so move and release events keep reaching the control after
    /// the finger leaves its bounds. Each handler stops propagation so the tap catcher underneath
    /// does not advance the reveal.
    /// </summary>
    void BuildSlideControl()
    {
        slideControl = NewUI.UITK.E("rw-slide");
        slideControl.RegisterCallback<PointerDownEvent>(e =>
        {
            PointerCaptureHelper.CapturePointer(slideControl, e.pointerId);
            slideDecaying = false;
            SetSlideFromPointer(e.position);
            e.StopPropagation();
        });
        slideControl.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!PointerCaptureHelper.HasPointerCapture(slideControl, e.pointerId)) return;
            SetSlideFromPointer(e.position);
            e.StopPropagation();
        });
        slideControl.RegisterCallback<PointerUpEvent>(e =>
        {
            if (!PointerCaptureHelper.HasPointerCapture(slideControl, e.pointerId)) return;
            PointerCaptureHelper.ReleasePointer(slideControl, e.pointerId);
            if (slideValue < 0.8f) slideDecaying = true;  // snap back on release
            e.StopPropagation();
        });
    }

    // The grab fraction along the control's width drives the slide; past 80% the pack opens.
    void SetSlideFromPointer(Vector3 worldPos)
    {
        // A zero width means layout has not resolved yet, and the pointer is ignored then.
        float w = slideControl.resolvedStyle.width;
        if (w <= 0f) return;
        float local = worldPos.x - slideControl.worldBound.x;
        slideValue = Mathf.Clamp01(local / w);
        UpdateSlideVisual();
        OnSlidePack(slideValue);
        // For a 400 px wide control with the pointer 340 px from its left edge, the value is 0.85.
        // OnSlidePack already received 0.85 and opened the pack, so the control hides and its
        // value resets. The dim left by that swipe (0.85 × 0.72 ≈ 0.61) is then taken over by the
        // pulse ticker.
        if (slideValue > 0.8f)
        {
            slideControl.style.display = DisplayStyle.None;
            slideDecaying = false;
            slideValue = 0f;
            packOpenedDim = true;
            UpdateSlideVisual();
        }
    }

    /// <summary>
    /// On each update after an unfinished release, takes 0.024 off the swipe and feeds it to the
    /// pack, so 0.5 returns to zero in about 21 ticks; it stops at zero.
    /// </summary>
    void SlideDecayTick()
    {
        if (!slideDecaying) return;
        slideValue -= 0.024f;
        if (slideValue <= 0f) { slideValue = 0f; slideDecaying = false; }
        UpdateSlideVisual();
        OnSlidePack(slideValue);
    }

    /// <summary>
    /// Maps the swipe to overlay opacity until the pack opens, for example 0.5 → 0.36.
    /// </summary>
    void UpdateSlideVisual()
    {
        if (dimOverlay == null) return;
        if (packOpenedDim) return; // the open-pack pulse owns the overlay once the swipe commits
        bgDimCurrent = Mathf.Clamp01(slideValue) * SwipeMaxDim;
        dimOverlay.style.opacity = bgDimCurrent;
    }

    /// <summary>
    /// Returns the dim to its pre-swipe state and resumes the ticker; the ticker still does nothing
    /// until packOpenedDim is set. The first pulse comes after a random 0.8–2.0 s of ticks.
    /// </summary>
    void ResetBackgroundDim()
    {
        packOpenedDim = false;
        bgDimCurrent = 0f;
        bgDimPulse = 0f;
        pulseTimer = 0f;
        pulseDuration = 0f;
        pulseAmplitude = 0f;
        pulseWait = Random.Range(0.8f, 2.0f);
        if (dimOverlay != null) dimOverlay.style.opacity = 0f;
        if (bgDimTicker != null) bgDimTicker.Resume();
    }
    /// <summary>
    /// Pauses the ticker and clears the overlay; ShowChromeUITK's call to ResetBackgroundDim starts
    /// it again on the next show.
    /// </summary>
    void StopBackgroundDim()
    {
        if (bgDimTicker != null) bgDimTicker.Pause();
        packOpenedDim = false;
        bgDimPulse = 0f;
        if (dimOverlay != null) dimOverlay.style.opacity = 0f;
    }
    /// <summary>
    /// Alternates random waits (0.8–2.5 s after each pulse) with half-sine pulses lasting 1.1–2.2 s
    /// with depth 0.14–0.30, counted in 0.05 s steps.
    /// </summary>
    void BackgroundDimTick()
    {
        if (dimOverlay == null || !packOpenedDim) return;
        if (pulseDuration > 0f)
        {
            pulseTimer += DimTickSeconds;
            float t = Mathf.Clamp01(pulseTimer / pulseDuration);
            bgDimPulse = pulseAmplitude * Mathf.Sin(t * Mathf.PI);
            if (t >= 1f) { pulseDuration = 0f; bgDimPulse = 0f; pulseWait = Random.Range(0.8f, 2.5f); }
        }
        else
        {
            pulseWait -= DimTickSeconds;
            if (pulseWait <= 0f)
            {
                pulseDuration = Random.Range(1.1f, 2.2f);
                pulseAmplitude = Random.Range(0.14f, 0.3f);
                pulseTimer = 0f;
            }
        }
        // With amplitude 0.2 at mid-pulse the target is 0.9 − 0.2 = 0.7. The opacity moves at most
        // 0.11 per tick, so a handover from 0.61 reaches the 0.9 rest level in three ticks.
        float target = Mathf.Clamp01(OpenedDim - bgDimPulse);
        bgDimCurrent = Mathf.MoveTowards(bgDimCurrent, target, 2.2f * DimTickSeconds);
        dimOverlay.style.opacity = bgDimCurrent;
    }

    /// <summary>
    /// Silently ignored before the overlay exists, so uGUI-only shows can call it freely.
    /// </summary>
    void SetPackValueUITK(string text) { if (uiPackValue != null) uiPackValue.text = text; }

    // Bump of the pack value and a floating "+gain" label.
    void PackValueFeedbackUITK(long gain)
    {
        // Only a positive gain on the overlay path gives feedback. The "bump" class stays for 140
        // ms. The "+gain" label gets its "go" class 16 ms after being added and is removed from
        // the hierarchy after one second.
        if (!UseUITK || pvWrap == null || gain <= 0) return;
        pvWrap.AddToClassList("bump");
        NewUI.UITK.Once(pvWrap, () => pvWrap.RemoveFromClassList("bump"), 140);
        var plus = NewUI.UITK.L("rw-pv-gain komik", "+" + BradaRio.GetCleanNumber(gain));
        plus.pickingMode = PickingMode.Ignore;
        pvWrap.Add(plus);
        NewUI.UITK.Once(plus, () => plus.AddToClassList("go"), 16);
        NewUI.UITK.Once(plus, () => plus.RemoveFromHierarchy(), 1000);
    }

    /// <summary>
    /// Always hides the previous tag first. It then shows a new one only for a live handler with at
    /// least one owned copy and sealedCopy false; ShowNextReward passes true for cards whose State
    /// is "i".
    /// </summary>
    void ShowRevealCopiesUITK(RewardCardHandlerPrefab handler, int owned, bool sealedCopy)
    {
        HideRevealCopiesUITK();
        // Cards whose State is "i" arrive here with sealedCopy true, so they never get a tag.
        if (!UseUITK || revealCopies == null || handler == null || owned <= 0 || sealedCopy) return;
        revealCopiesFor = handler;
        NewUI.UITKCards.SetCopiesTag(revealCopies, owned);
        NewUI.UITK.Once(revealCopies, () =>
        {
            if (revealCopiesFor != handler) return; // card changed or hidden meanwhile
            revealCopies.AddToClassList("pop-start");
            revealCopies.style.display = DisplayStyle.Flex;
            TrackRevealCopies(); // first frame at the real rect (the track is still paused)
            revealCopiesTrack.Resume();
            NewUI.UITK.Once(revealCopies, () => revealCopies.RemoveFromClassList("pop-start"), 16);
        }, RevealCopiesDelayMs);
    }
    /// <summary>
    /// Clearing revealCopiesFor also cancels any pending delayed pop-in, whose callback compares
    /// the handler against this field.
    /// </summary>
    void HideRevealCopiesUITK()
    {
        revealCopiesFor = null;
        if (revealCopies == null) return;
        revealCopiesTrack.Pause();
        revealCopies.style.display = DisplayStyle.None;
    }
    /// <summary>
    /// Reused on every tracking tick, so the per-frame corner query allocates nothing.
    /// </summary>
    readonly Vector3[] revealCorners = new Vector3[4];
    /// <summary>
    /// Projects the revealed face's four world corners through the reveal camera. It takes the
    /// rightmost normalized x and the topmost normalized y (flipped to top-down) and scales them by
    /// the root's layout size. A missing face, camera or root hides the tag.
    /// </summary>
    void TrackRevealCopies()
    {
        var target = revealCopiesFor != null ? revealCopiesFor.RevealedFace : null;
        if (target == null || camera == null || uiRoot == null) { HideRevealCopiesUITK(); return; }
        target.GetWorldCorners(revealCorners); // bottom-left, top-left, top-right, bottom-right
        float pixW = camera.pixelWidth, pixH = camera.pixelHeight;
        if (pixW <= 0f || pixH <= 0f) return;
        float right = float.MinValue, top = float.MaxValue;
        foreach (var c in revealCorners)
        {
            Vector3 sp = camera.WorldToScreenPoint(c);
            right = Mathf.Max(right, sp.x / pixW);
            top = Mathf.Min(top, 1f - sp.y / pixH); // screen y runs bottom-up
        }
        // With a 1000 px wide camera and a rightmost corner at x = 700, right is 0.7; on a
        // 500-unit-wide root the tag's left edge lands at 350.
        revealCopies.style.left = right * uiRoot.layout.width;
        revealCopies.style.top = top * uiRoot.layout.height;
    }

    /// <summary>
    /// Reads the auto state from the presenter, writes it as a suffix on the button text and
    /// toggles the "primary" class to match.
    /// </summary>
    void RefreshAutoUITK()
    {
        if (uiAutoBtn == null) return;
        bool on = Presenter.Auto;
        uiAutoBtn.text = T._("Automatic") + " · " + (on ? T._("ON") : T._("OFF"));
        uiAutoBtn.EnableInClassList("primary", on);
    }

    /// <summary>
    /// Rebuilds the summary body on every call: the total with its count-up, one row per non-card
    /// reward, then the cards. Afterwards it hides the top bar and face-down stage, disables the
    /// tap catcher and slides the sheet in, scrolled to the top.
    /// </summary>
    private void ShowSummaryUITK()
    {
        if (!UseUITK) return;
        BuildRewardsUITK();
        HideRevealCopiesUITK();
        summaryBody.Clear();
        var total = NewUI.UITK.E("rw-sum-total ur-skin");
        total.Add(NewUI.UITK.L("rw-sum-total-k", T._("Value")));
        var totalV = NewUI.UITK.E("rw-sum-total-v");
        totalV.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 26f));
        var totalN = NewUI.UITK.L("rw-sum-total-n komik", "0");
        totalV.Add(totalN);
        total.Add(totalV);
        summaryBody.Add(total);
        // The count-up is attached to the total label, so it runs on that label's scheduler while
        // the label is in the panel.
        CountUp(totalN, Presenter.PackValue, SummaryCountUpMs);

        foreach (var r in Presenter.RewardsSummary)
            summaryBody.Add(SummaryRow(RewardLabel(r.Key), NewUI.UITK.Qty(r.Value, "rval")));

        // Unique cards: a grid of 3D stages when available, otherwise full-width rows.
        var stage = SummaryStage();
        stage?.Clear();
        // The stage is used only when a showcase prefab exists and the stage reports itself
        // available; otherwise each card becomes a full-width row placed directly in the body.
        bool useStage = stage != null && stage.Available;
        var stageContent = summaryBody.contentViewport;
        var grid = Composition.SummaryGrid();
        foreach (var kv in Presenter.CardsSummaryByName())
        {
            var summaryCard = kv.Key;
            VisualElement row;
            if (useStage)
            {
                row = NewUI.UITK.E("rw-gtile");
                var cell = NewUI.UITK.E("rw-gcard");
                NewUI.UITK.Card3D.DriveCellHeight(cell);
                stage.Add(cell, new CardInCollection(summaryCard, summaryCard.Level, summaryCard.State ?? "", 0),
                    false, true, false, true);
                row.Add(cell);
                row.Add(SummaryTileFoot(summaryCard, kv.Value));
            }
            else
            {
                row = CardSummaryRow(summaryCard, kv.Value);
            }
            NewUI.UITK.OnClick(row, () => ShowSummaryCard(summaryCard));   // whole entry opens the card
            (useStage ? grid : summaryBody).Add(row);
        }
        // The grid is appended after the loop, so it sits below the reward rows, and only when it
        // received tiles. The 3D layer goes after the viewport's current children, and its tick
        // starts only then.
        if (useStage && grid.childCount > 0)
        {
            summaryBody.Add(grid);
            stage.EnsureLayer(stageContent, stageContent.childCount, "card3d-rt");
            stage.StartTick(stageContent);
        }
        uiTopBar.style.display = DisplayStyle.None;
        SetFaceDownUITK(false);
        // Ignoring picking here stops taps on the open summary from reaching the reveal handler.
        tapCatcher.pickingMode = PickingMode.Ignore;
        summaryScrim.AddToClassList("on"); summarySheet.AddToClassList("on");
        NewUI.UITK.SheetIn(summarySheet);
        summaryBody.scrollOffset = Vector2.zero;
    }

    // Tile footer: card price, owned copies, extra copies won and the NEW tag.
    VisualElement SummaryTileFoot(CardInReward card, int won)
    {
        var foot = NewUI.UITK.E("rw-gfoot");
        var price = CardPriceChip(card);
        if (price != null) foot.Add(price);
        int owned = Presenter.OwnedCount(card);
        // The copies tag is skipped for cards whose State is "i", matching the rule at reveal
        // time.
        if (owned > 0 && card.State != "i")
        {
            var copies = NewUI.UITK.L("cc-copies rw-gcopies komik", "");
            NewUI.UITKCards.SetCopiesTag(copies, owned);
            copies.pickingMode = PickingMode.Ignore;
            foot.Add(copies);
        }
        // A count of 1 shows nothing extra; 3 copies won shows "+3".
        if (won > 1) foot.Add(NewUI.UITK.L("rw-gwon komik", "+" + won));
        if (Presenter.WasNew(card.ID))
            foot.Add(NewUI.UITK.L("rw-gnew komik", T._("New")));
        return foot;
    }

    /// <summary>
    /// Returns null, so that no chip is added, for a null card, an INFORMATIONAL rarity or a
    /// presenter value of zero or less.
    /// </summary>
    VisualElement CardPriceChip(CardInReward card)
    {
        if (card == null || card.Rarity == RarityConfig.RARITIES.INFORMATIONAL) return null;
        long value = Presenter.CardValue(card);
        if (value <= 0) return null;
        var chip = NewUI.UITK.E("rw-gprice");
        chip.pickingMode = PickingMode.Ignore;
        chip.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 16f));
        chip.Add(NewUI.UITK.L("rw-gprice-n komik", BradaRio.GetCleanNumber(value)));
        return chip;
    }

    // Ease-out count-up of a number label.
    static void CountUp(Label label, long to, long ms)
    {
        float start = Time.unscaledTime;
        IVisualElementScheduledItem tick = null;
        tick = label.schedule.Execute(() =>
        {
            // Uses a cubic ease-out on unscaled time. For a target of 1000 over 700 ms, at 350 ms
            // k = 0.5 and the label shows 875. At k = 1 the label shows the exact target and the
            // scheduled item pauses itself.
            float k = Mathf.Clamp01((Time.unscaledTime - start) * 1000f / ms);
            float eased = 1f - (1f - k) * (1f - k) * (1f - k);
            label.text = BradaRio.GetCleanNumber((long)(to * eased));
            if (k >= 1f) tick.Pause();
        }).Every(16);
    }

    /// <summary>
    /// Returns null when the profile view or its showcase prefab is missing. Otherwise it creates,
    /// on first use, a host GameObject that survives scene loads, and then a stage built on the
    /// prefab and cached for later calls.
    /// </summary>
    NewUI.Card3DStage SummaryStage()
    {
        var template = RewardsSvc.Profile != null ? RewardsSvc.Profile.ShowcaseCardPrefab : null;
        if (template == null) return null;
        if (summaryStageHost == null)
        {
            var go = new GameObject("RewardsSummaryStage");
            DontDestroyOnLoad(go);
            summaryStageHost = go.AddComponent<SummaryStageHost>();
            summaryStage = null;
        }
        return summaryStage ?? (summaryStage = new NewUI.Card3DStage(summaryStageHost, template,
            SUMMARY_ISO_OFFSET, "RewardsSummary") { SizeFromSlot = true });
    }

    /// <summary>
    /// Generic summary row: name column (with an optional element under it) that grows to fill the
    /// row, and the amount element on the right.
    /// </summary>
    VisualElement SummaryRow(string name, VisualElement amount, VisualElement sub = null)
    {
        var row = NewUI.UITK.E("reward-row");
        var col = NewUI.UITK.E(null);
        col.style.flexGrow = 1;
        col.Add(NewUI.UITK.L("rn komik", name));
        if (sub != null) col.Add(sub);
        row.Add(col);
        row.Add(amount);
        return row;
    }

    // Rarity badge and name over power/damages, stars and price; count on the right.
    VisualElement CardSummaryRow(CardInReward card, int count)
    {
        var row = NewUI.UITK.E("reward-row");
        var col = NewUI.UITK.E("reward-card");
        col.style.flexGrow = 1;
        var name = NewUI.UITK.E("reward-id");
        var badge = NewUI.UITK.E("reward-rar");
        // The rarity badge is added only when the common assets manager exists and returns an icon
        // for the card's leader, oculus and rarity values.
        var rarityIcon = RewardsSvc.CommonAssets != null ? RewardsSvc.CommonAssets.GetRarityIcon(card.IsLeader, card.IsOculus, card.Rarity) : null;
        if (rarityIcon != null)
        {
            badge.style.backgroundImage = new StyleBackground(rarityIcon);
            badge.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            name.Add(badge);
        }
        name.Add(NewUI.UITK.L("rn komik", card.Name));
        if (!string.IsNullOrEmpty(card.State))
        {
            var ed = NewUI.UITKCards.EditionIcon(card, card.State, "reward-ed");
            if (ed != null) name.Add(ed);
        }
        col.Add(name);
        var sub = NewUI.UITK.E("reward-sub");
        // Power and damages appear only when the card has an evolution list and an entry for its
        // level; stars and the price chip are added independently.
        var evo = card.Evos != null ? card.GetEvo(card.Level) : null;
        if (evo != null) sub.Add(NewUI.UITK.PowerDamage(evo.Power, evo.Damages));
        sub.Add(NewUI.UITKCards.StarRow(card, card.State, card.Level, "ic-ow-stars reward-stars", "ic-ow-star"));
        var priceChip = CardPriceChip(card);
        if (priceChip != null) sub.Add(priceChip);
        col.Add(sub);
        row.Add(col);
        row.Add(NewUI.UITK.Qty(count, "rval"));
        return row;
    }

    /// <summary>
    /// The presenter says whether its label is a key; keys pass through T._ before display, other
    /// labels are shown as given.
    /// </summary>
    static string RewardLabel(Reward r)
    {
        var label = RewardsScreenPresenter.RewardLabel(r.Type, out bool key);
        return key ? T._(label) : label;
    }

    /// <summary>
    /// Releases the summary stage's render texture and removes the "on" class from scrim and sheet,
    /// then lets taps reach the tap catcher again; before the overlay is built it does nothing.
    /// </summary>
    void HideSummaryUITK(bool instant = false)
    {
        if (summarySheet == null) return;
        summaryStage?.ReleaseRT();
        summaryScrim.RemoveFromClassList("on"); summarySheet.RemoveFromClassList("on");
        if (tapCatcher != null) tapCatcher.pickingMode = PickingMode.Position;
    }

    /// <summary>
    /// Tears down in order: copies tag, face-down stage, dim ticker, render texture, then the panel
    /// or layer mount.
    /// </summary>
    void OnHideRewardsUITK()
    {
        if (!UseUITK) return;
        HideRevealCopiesUITK();
        SetFaceDownUITK(false);
        StopBackgroundDim();
        ReleaseRewardRT();
        RestoreOwnPanel();
    }

    /// <summary>
    /// When the layer service is on, MountRewardsLayer handles the panel and this does nothing;
    /// otherwise the document joins an open sheet panel, and the previous panel is remembered only
    /// when one is returned.
    /// </summary>
    void AdoptSheetPanel()
    {
        if (NewUI.LayerServiceSwitch.Enabled) return; // layer mount owns the panel then
        var panel = NewUI.UITK.JoinOpenSheetPanel(uiDocument);
        if (panel != null) panelBeforeHost = panel;
    }

    /// <summary>
    /// Undoes whichever of the two hosting modes was used: a mounted layer is unmounted and nothing
    /// more happens; otherwise the document leaves the sheet panel.
    /// </summary>
    void RestoreOwnPanel()
    {
        if (layerMount != null && layerMount.Mounted) { layerMount.Unmount(); return; }
        NewUI.UITK.LeaveSheetPanel(uiDocument, ref panelBeforeHost);
    }

    /// <summary>
    /// The mount is created once with CancelRewardsUITK as its cancel callback and mounted again on
    /// each show.
    /// </summary>
    void MountRewardsLayer()
    {
        if (!NewUI.LayerServiceSwitch.Enabled) return;
        layerMount ??= new NewUI.LayerMount(uiDocument, "rewards", UR.UI.Foundation.LayerBand.Rewards,
            CancelRewardsUITK);
        layerMount.Mount();
    }

    private void CancelRewardsUITK()
    {
        if (summarySheet != null && summarySheet.ClassListContains("on")) OnAfterSummary();
        else OnSkipOpening();
    }

    // Won cards fly from the screen centre to the dock's collection target after the sheet closes;
    // without a usable dock or target the sheet just closes.
    void FlyCardsToCollectionUITK(System.Action closePopup)
    {
        // Collects the won cards first; with none, or without a usable dock overlay or a
        // registered "dock-collection" target, the sheet just closes.
        var won = Presenter.WonCards();
        int n = won.Count;
        var dock = RewardsSvc.Dock;
        VisualElement target;
        if (n <= 0 || dock == null || !dock.OverlayUsable ||
            !NewUI.SpotlightTargets.TryGet("dock-collection", out target))
        {
            HideSummaryUITK();
            closePopup?.Invoke();
            return;
        }
        // The sheet is closed and the popup callback runs before any card flies, so the flights
        // run on the dock's overlay root rather than on this view, which Hide deactivates.
        HideSummaryUITK();
        closePopup?.Invoke();

        var root = dock.OverlayRoot;
        var dst = target.worldBound.center;
        var from = root.worldBound.center;
        // At most six cards fly, however many were won.
        int count = Mathf.Min(n, 6);
        var layer = NewUI.UITK.E("rw-flylayer");
        layer.pickingMode = PickingMode.Ignore;
        root.Add(layer);
        RewardsSvc.Sound.PlaySFX("card_sheet_open", 1f);
        for (int i = 0; i < count; i++)
        {
            var card = NewUI.UITK.E("rw-fly");
            var wonCard = won[i];
            if (wonCard != null) NewUI.UITK.LoadCardArt(card, wonCard, wonCard.Level);
            else if (cardSlotSprite != null) card.style.backgroundImage = new StyleBackground(cardSlotSprite);
            card.pickingMode = PickingMode.Ignore;
            layer.Add(card);
            // Cards fan out horizontally 26 px apart around the centre; for six cards the offsets
            // are −65, −39, −13, 13, 39 and 65 px.
            float spread = (i - (count - 1) * 0.5f) * 26f;
            // Each start is delayed by 0.07 s × index. Only the last card, which starts last and
            // so finishes last, removes the shared fly layer when it lands.
            dock.RunOverlay(FlyOne(card, from + new Vector2(spread, 0f), dst, i * FlyStagger,
                i == count - 1 ? () => layer.RemoveFromHierarchy() : null));
        }
    }

    /// <summary>
    /// Seconds one card takes from start to landing; with the stagger, six cards finish about 0.35
    /// + 0.62 ≈ 0.97 s after the first starts.
    /// </summary>
    const float FlyDuration = 0.62f;
    const float FlyStagger = 0.07f;
    const int FlyMaxCards = 6;

    // Quadratic travel with an arc, shrinking to 35 % and fading out over the last 20 %.
    IEnumerator FlyOne(VisualElement card, Vector2 from, Vector2 to, float delay, System.Action onDone)
    {
        // Invisible during its start delay, so a waiting card does not sit at the origin.
        card.style.opacity = 0f;
        if (delay > 0f) yield return new WaitForSecondsRealtime(delay);
        float w = card.resolvedStyle.width, h = card.resolvedStyle.height;
        // An unresolved size (NaN or zero before layout) falls back to 54x73 so the card can still
        // be centred on its start point.
        if (float.IsNaN(w) || w <= 0f) { w = 54f; h = 73f; }
        card.style.left = from.x - w * 0.5f;
        card.style.top = from.y - h * 0.5f;
        card.style.opacity = 1f;
        for (float t = 0f; t < 1f;)
        {
            t += Time.unscaledDeltaTime / FlyDuration;
            float u = Mathf.Clamp01(t);
            float eased = u * u;
            // At the halfway point (u = 0.5) the eased progress is 0.25 of the straight path, the
            // arc lifts the card 90 px, and the scale is 1 − 0.65 × 0.25 ≈ 0.84.
            card.style.translate = new StyleTranslate(new Translate(
                Mathf.Lerp(0f, to.x - from.x, eased), Mathf.Lerp(0f, to.y - from.y, eased) - Mathf.Sin(u * Mathf.PI) * 90f));
            card.style.scale = new StyleScale(Vector2.one * Mathf.Lerp(1f, 0.35f, eased));
            // At u = 0.9 the opacity is InverseLerp(1, 0.8, 0.9) = 0.5.
            card.style.opacity = u > 0.8f ? Mathf.InverseLerp(1f, 0.8f, u) : 1f;
            yield return null;
        }
        onDone?.Invoke();
    }
    #endregion

    /// <summary>
    /// Resources path of the popup prefab that Instance instantiates when no instance is
    /// registered.
    /// </summary>
    const string PREFAB_PATH = "Views/Popup-View-Rewards";
    static RewardsView instance;

    /// <summary>
    /// Creates the popup from its prefab on first access, keeps it across scene loads and returns
    /// its component; when the prefab cannot be loaded it returns null.
    /// </summary>
    public static RewardsView Instance
    {
        get
        {
            if (instance == null)
            {
                var prefab = Resources.Load<GameObject>(PREFAB_PATH);
                if (prefab == null) return null;
                var go = Instantiate(prefab);
                go.name = prefab.name;
                DontDestroyOnLoad(go);
                instance = go.GetComponent<RewardsView>();
            }
            return instance;
        }
    }
    public Camera RevealCamera => camera;
    /// <summary>
    /// uGUI references used by the legacy path, mostly null-checked before use so the overlay path
    /// can leave them empty.
    /// </summary>
    [SerializeField] UnityEngine.UI.Image bgImg;
    [SerializeField] GameObject cardPackInRewardsPrefab, rewardPrefab, cardRewardPrefab, stickerRewardPrefab;
    [SerializeField] Transform rewardsLayout;
    [SerializeField] UnityEngine.UI.Slider cardPackOpeningSlider;
    [Header("Camera")]
    [SerializeField] Camera camera;
    [Header("Pack value")]
    [SerializeField] GameObject packValueGroup;
    [SerializeField] TextMeshProUGUI packValueText;
    [Header("Summary zone")]
    [SerializeField] DraggablePopup summaryPopup;
    [SerializeField] ScrollRect summaryScroll;
    [SerializeField] Transform summaryLayout;
    [SerializeField] GameObject cardInSummaryPrefab, rewardInSummaryPrefab;
    [Header("Bottom")]
    [SerializeField] GameObject collectionButtonLayout, collectionButton;
    [SerializeField] Sprite cardSlotSprite;
    [Header("Auto")]
    [SerializeField] TextMeshProUGUI autoText;
    /// <summary>
    /// One spawned object per reward, in the same order as Presenter.Rewards, so the presenter's
    /// Current index addresses this list.
    /// </summary>
    private List<GameObject> rewardsObjects;
    RewardsScreenPresenter presenter;
    /// <summary>
    /// Built on first access with this screen's data and host adapters; the change handler is
    /// subscribed once, at creation.
    /// </summary>
    public RewardsScreenPresenter Presenter
    {
        get
        {
            if (presenter == null)
            {
                presenter = new RewardsScreenPresenter(new RewardsScreenData(), new RewardsScreenHost());
                presenter.Changed += OnPresenterChanged;
            }
            return presenter;
        }
    }
    /// <summary>
    /// Change flags are bit flags, so a single notification can refresh the auto button and tween
    /// the pack value together.
    /// </summary>
    void OnPresenterChanged(RewardsScreenChange c)
    {
        if ((c & RewardsScreenChange.Auto) != 0) RefreshAutoButton();
        if ((c & RewardsScreenChange.PackValue) != 0)
            TweenPackValue(Presenter.PackValueFrom, Presenter.PackValue);
    }
    private CardPackInRewardsPrefab currentCardPackInRewardsPrefab;
    List<Reward> rewardsToShow => Presenter.Rewards;
    public bool Auto => Presenter.Auto;
    /// <summary>
    /// Id of a LeanTween tween that ShowNextReward cancels before revealing; -1 means none is
    /// pending.
    /// </summary>
    private int scrollTweenID;
    private System.Action onRewardsShown;

    /// <summary>
    /// Minimum vertical field of view enforced by TickLandscapeFraming.
    /// </summary>
    const float LANDSCAPE_FOV = 90f;
    /// <summary>
    /// Distance beyond the pack along world Z to the near edge of the swipe band.
    /// </summary>
    const float LANDSCAPE_BAND_ABOVE_PACK = 7.43f;
    /// <summary>
    /// Depth of the swipe band along world Z; its centre is half of this (3.215) past the near
    /// edge.
    /// </summary>
    const float LANDSCAPE_BAND_SIZE = 6.43f;

    // Keeps the swipe band over the pack as seen by the camera.
    void TickLandscapeSlideBand()
    {
        if (!UseUITK || slideControl == null || camera == null || currentCardPackInRewardsPrefab == null) return;
        if (slideControl.style.display == DisplayStyle.None) return;
        var packRenderer = currentCardPackInRewardsPrefab.PackRenderer;
        if (packRenderer == null) return;
        Vector3 p = packRenderer.transform.position;
        // The math treats the camera as looking straight down, with world Z running up the screen.
        // vh is half the visible extent at the pack's depth. For a camera 20 above the pack at 90°
        // with the pack on its axis, vh = 20, the band centre is 10.645 ahead, so top = 0.5 −
        // 10.645/40 ≈ 23.4% and height = 6.43/40 ≈ 16.1%.
        float vh = (camera.transform.position.y - p.y) * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        if (vh <= 0.001f) return;
        float bandCenterZ = p.z + LANDSCAPE_BAND_ABOVE_PACK + 3.215f;
        float bandV = 0.5f - (bandCenterZ - camera.transform.position.z) / (2f * vh);
        slideControl.style.top = Length.Percent(bandV * 100f);
        slideControl.style.height = Length.Percent(LANDSCAPE_BAND_SIZE / (2f * vh) * 100f);
    }

    /// <summary>
    /// Only raises the field of view to at least 90°; a wider value is left alone.
    /// </summary>
    void TickLandscapeFraming()
    {
        if (camera == null) return;
        if (camera.fieldOfView < LANDSCAPE_FOV - 0.01f) camera.fieldOfView = LANDSCAPE_FOV;
    }

    // Holding the pack-open key/button cuts the pack like a held swipe.
    bool packOpenHeldLastFrame;
    static bool PackOpenHeld() => Input.GetKey(KeyCode.O) || Input.GetKey(KeyCode.JoystickButton0);
    /// <summary>
    /// Holding adds 1.2 per second, so from zero the commit point (above 0.8) comes after about
    /// 0.67 s. Releasing below it hands the value to the decay tick. The held state resets whenever
    /// the slide control is unavailable or hidden.
    /// </summary>
    void TickPackOpenHold()
    {
        if (!UseUITK || slideControl == null || currentCardPackInRewardsPrefab == null)
        {
            packOpenHeldLastFrame = false;
            return;
        }
        if (slideControl.style.display == DisplayStyle.None) { packOpenHeldLastFrame = false; return; }
        bool held = PackOpenHeld();
        if (held)
        {
            slideDecaying = false;
            slideValue = Mathf.Clamp01(slideValue + 1.2f * Time.deltaTime);
            UpdateSlideVisual();
            OnSlidePack(slideValue);
            if (slideValue > 0.8f)
            {
                slideControl.style.display = DisplayStyle.None;
                slideValue = 0f;
                UpdateSlideVisual();
            }
        }
        else if (packOpenHeldLastFrame && slideValue > 0f)
        {
            // released below the commit point: snap back like an unfinished swipe
            slideDecaying = true;
        }
        packOpenHeldLastFrame = held;
    }

    /// <summary>
    /// The overlay ticks run first; the rest drives only the legacy slider, returning early when
    /// none is assigned.
    /// </summary>
    public void Update()
    {
        TickPackOpenHold();
        TickLandscapeFraming();
        TickLandscapeSlideBand();
        if (cardPackOpeningSlider == null) return;
        // An active legacy slider with progress plays the opening sound while the mouse button or
        // open key is held; otherwise it stops the sound and slides back at 1.5 per second.
        if (cardPackOpeningSlider.value > 0f && cardPackOpeningSlider.IsActive())
        {
            if (!Input.GetMouseButton(0) && !PackOpenHeld())
            {
                RewardsSvc.Sound.StopPackOpening();
                cardPackOpeningSlider.value -= 1.5f * Time.deltaTime;
                if (cardPackOpeningSlider.value >= 0f) return;
                cardPackOpeningSlider.value = 0.0f;
            }
            else
                RewardsSvc.Sound.PlayPackOpening(cardPackOpeningSlider.value);
        }
        else
            RewardsSvc.Sound.StopPackOpening();
    }

    /// <summary>
    /// Static shortcuts to shared singletons; each read fetches the current Instance, so a
    /// singleton that is replaced or destroyed is seen at the next access.
    /// </summary>
    private static class RewardsSvc
    {
        public static SoundMng Sound => SoundMng.Instance;
        public static BackView Back => BackView.Instance;
        public static BattleScene Battle => BattleScene.Instance;
        public static InfoCardView InfoCard => InfoCardView.Instance;
        public static FirebaseMng Firebase => FirebaseMng.Instance;
        public static ProfileUITKView Profile => ProfileUITKView.Instance;
        public static CommonAssetsMng CommonAssets => CommonAssetsMng.Instance;
        public static NewUI.DockView Dock => NewUI.DockView.Instance;
        public static Dictionary<int, Sticker> Stickers => StickerzHandler.Stickers;
    }

    /// <summary>
    /// Market data comes from the CardsDB collection entry with the same ID, or is null when the
    /// database instance is missing or has no such entry.
    /// </summary>
    sealed class RewardsScreenData : IRewardsScreenData
    {
        public MarketData CollectionMarketData(int cardId) =>
            CardsDB.Instance != null && CardsDB.Instance.CollectionCards.TryGetValue(cardId, out var c) ? c.MarketData : null;
        public int OwnedCount(Card c) => c.CollectionData.TotalOwned;
    }

    /// <summary>
    /// Certificates are snapshotted before and compared after, so only newly won ones are revealed;
    /// opening notifications reports false when no messaging view exists.
    /// </summary>
    sealed class RewardsScreenHost : IRewardsScreenHost
    {
        public HashSet<long> SnapshotCertificates() => IleCertificateUITKView.SnapshotSerials();
        public void RevealCertificates(List<Reward> rewards, HashSet<long> before)
            => IleCertificateUITKView.RevealWon(rewards, before);
        public bool OpenNotifications()
        {
            if (MessagingView.Instance == null) return false;
            MessagingView.Instance.Show("notifs");
            return true;
        }
    }

    /// <summary>
    /// The card is marked new at once; the faction jingle and the floating "NEW" text wait until
    /// the card data has loaded.
    /// </summary>
    public void ShowNewCard(CardInReward c)
    {
        Presenter.MarkNewCard(c.ID);
        c.LoadCardData(() =>
        {
            RewardsSvc.Sound.PlaySFX("rift_factionjingle_" + c.FactionID + "_*");
            GenericFXsUI.Instance.SpawnFadingTextFromUICameraPosition("NEW", true, GenericFXsUI.TEXT_COLOR.INCREASE, Vector3.zero, 2);
        });
    }
    public bool IsNewCard(Card c) => Presenter.IsNewCard(c);

    /// <summary>
    /// A copy placed in a scene registers itself when none exists yet, so Instance does not load a
    /// second one from the prefab.
    /// </summary>
    private void Awake()
    {
        if (instance == null) instance = this;
    }

    /// <summary>
    /// Reads the field rather than the property, so no presenter is created just to be disposed.
    /// </summary>
    private void OnDestroy() => presenter?.Dispose();

    public void OnEnable() => RegisterCancelUITK();
    /// <summary>
    /// Hide deactivates this object, so this also runs on every close. It drops the cancel handler
    /// and back button and forces the overlay to rebuild on the next show.
    /// </summary>
    public void OnDisable()
    {
        UnregisterCancelUITK();
        RewardsSvc.Back.HideBackButton(gameObject);
        rewardsUIBuilt = false; // the next ShowRewards rebuilds the overlay
        OnHideRewardsUITK();
    }

    /// <summary>
    /// Wraps each raw entry of the list in Data and then Reward before taking the typed path below.
    /// </summary>
    public void ShowRewards(object rewardsList, System.Action callback = null, CardsPack pack = null, PromoGauge gauge = null)
    {
        var rewards = new List<Reward>();
        foreach (object reward in rewardsList as List<object>)
            rewards.Add(new Reward(new Data(reward)));
        ShowRewards(rewards, callback, pack, gauge);
    }

    /// <summary>
    /// The back button is used only on the uGUI path; the overlay relies on the cancel handler and
    /// layer mount instead. The callback is stored and called once from Hide.
    /// </summary>
    public void ShowRewards(List<Reward> rewards, System.Action callback = null, CardsPack pack = null, PromoGauge gauge = null)
    {
        Presenter.ResetClosing();
        if (uiDocument == null)
            RewardsSvc.Back.ShowBackButton(gameObject, Hide);
        onRewardsShown = callback;
        if (RewardsSvc.Battle != null)
            RewardsSvc.Battle.CardInBattleZoomedUI.CloseZoomNow();
        gameObject.SetActive(true);
        if (collectionButtonLayout != null)
            collectionButtonLayout.transform.localScale = new Vector3(1f, 0.0f, 1f);
        // Begin must run before LoadRewards, which reads the reward list back from the presenter
        // through rewardsToShow.
        Presenter.Begin(rewards);
        rewardsLayout.transform.localPosition = new Vector3(0.0f, -0.5f, 0.0f);
        if (RewardsSvc.InfoCard.isActiveAndEnabled)
            RewardsSvc.InfoCard.Hide();
        if (packValueText != null) packValueText.text = "0";
        LoadRewards(pack, gauge);
        if (packValueGroup != null)
            packValueGroup.SetActive((pack != null || gauge != null) && uiDocument == null);
        // Runs after LoadRewards, so the pack object the chrome depends on already exists; a promo
        // gauge counts as a pack here.
        ShowChromeUITK(pack != null || gauge != null);
        SetPackValueUITK("0");
        RefreshAutoUITK();
        RewardsSvc.Firebase.LogEvent("view_ui", "ui_name", "RewardsView");
    }

    /// <summary>
    /// Clears the stage, optionally spawns the pack, then spawns one object per reward. The first
    /// reward is revealed automatically only on the uGUI path without a pack; the overlay waits for
    /// a tap on the face-down stage.
    /// </summary>
    private void LoadRewards(CardsPack pack, PromoGauge gauge = null)
    {
        int index = 0;
        // Destroy is deferred to the end of the frame, so old children are still present while the
        // new ones are added.
        foreach (Transform child in rewardsLayout)
            Destroy(child.gameObject);
        if (pack != null || gauge != null)
        {
            currentCardPackInRewardsPrefab = Instantiate(cardPackInRewardsPrefab, rewardsLayout, false).GetComponent<CardPackInRewardsPrefab>();
            RewardsSvc.Sound.PlaySFX("pack_appear");
            Texture tex = null;
            // A local "Packs/<CodeName>_3D" texture is tried first; otherwise the texture is
            // downloaded from the pack's URL or, without a pack, from the gauge's URL and applied
            // when it arrives.
            if (pack != null)
                tex = Resources.Load<Texture2D>("Packs/" + pack.CodeName + "_3D");
            if (tex == null)
            {
                string url = "";
                if (pack != null) url = pack.TextureURL;
                else if (gauge != null) url = gauge.TextureURL;
                TextureAPI.LoadTexture(gameObject, url, loaded => currentCardPackInRewardsPrefab.SetTexture(loaded));
            }
            else
                currentCardPackInRewardsPrefab.SetTexture(tex);
            currentCardPackInRewardsPrefab.CenterOnCameraAxis(camera);
        }
        if (cardPackOpeningSlider != null)
        {
            // The legacy slider is shown only on the uGUI path with a pack or gauge, and always
            // starts from zero.
            cardPackOpeningSlider.gameObject.SetActive((pack != null || gauge != null) && uiDocument == null);
            cardPackOpeningSlider.value = 0.0f;
        }
        if (bgImg != null)
            bgImg.color = Color.white;
        rewardsObjects = new List<GameObject>();
        foreach (Reward reward in rewardsToShow)
        {
            // Three kinds: "card" gets a card handler, "sticker" gets a sticker handler only when
            // its value is a known sticker ID, and anything else, unknown stickers included, gets
            // the generic reward prefab.
            if (rewardsToShow[index].Type.Equals("card"))
            {
                GameObject rewardObject = Instantiate(cardRewardPrefab, rewardsLayout, false);
                rewardObject.GetComponent<RewardCardHandlerPrefab>().SetCard(rewardsToShow[index].Card, false);
                if (rewardsToShow[index].Card != null && rewardsToShow[index].Card.IsLeader)
                    Telemetry.ScreenView("leader_obtained", pack != null ? "pack" : (gauge != null ? "gauge" : "reward"));
                // Rewards stack 0.3 apart along local Z in list order; ShowNextReward pulls the
                // rest forward as each one is revealed.
                rewardObject.transform.localPosition = new Vector3(0.0f, 0.0f, 0.3f * index);
                rewardsObjects.Add(rewardObject);
            }
            else if (rewardsToShow[index].Type.Equals("sticker") && RewardsSvc.Stickers.ContainsKey((int) rewardsToShow[index].Value))
            {
                GameObject rewardObject = Instantiate(stickerRewardPrefab, rewardsLayout, false);
                rewardObject.GetComponent<RewardStickerHandlerPrefab>().SetSticker(RewardsSvc.Stickers[(int) rewardsToShow[index].Value], false);
                rewardObject.transform.localPosition = new Vector3(0.0f, 0.0f, 0.3f * index);
                rewardsObjects.Add(rewardObject);
            }
            else
            {
                GameObject rewardObject = Instantiate(rewardPrefab, rewardsLayout, false);
                rewardObject.GetComponent<RewardPrefab>().SetReward(rewardsToShow[index], false);
                rewardObject.transform.localPosition = new Vector3(0.0f, 0.0f, 0.3f * index);
                rewardsObjects.Add(rewardObject);
            }
            ++index;
        }
        if (pack == null && gauge == null && !UseUITK)
            ShowNextReward();
    }

    /// <summary>
    /// Reveals the reward at the presenter's current index, hides the previous one, pulls the
    /// remaining stack forward and advances the index. With auto mode on it schedules itself again.
    /// Once no reward is left, it either closes straight away or shows the summary, depending on
    /// SummaryAfterLast.
    /// </summary>
    private void ShowNextReward()
    {
        ShowRevealChromeUITK();
        SetFaceDownUITK(false);
        if (Presenter.HasNext(rewardsObjects.Count))
        {
            if (scrollTweenID != -1)
            {
                LeanTween.cancel(scrollTweenID);
                scrollTweenID = -1;
            }
            int num = Presenter.Current;
            if (rewardsObjects[num].GetComponent<RewardCardHandlerPrefab>() != null)
            {
                Presenter.FillMissingMarketData(rewardsObjects[num].GetComponent<RewardCardHandlerPrefab>().Card);
                rewardsObjects[num].GetComponent<RewardCardHandlerPrefab>().ShowCard();
                var handler = rewardsObjects[num].GetComponent<RewardCardHandlerPrefab>();
                // Overlay only: cards whose State is "i" are passed as sealed, so they get no
                // copies tag.
                if (UseUITK) ShowRevealCopiesUITK(handler,
                    Presenter.OwnedCount(handler.Card), handler.Card.State == "i");
                Telemetry.ScreenView("pack_revealed");
                // Only cards add to the pack value; the presenter's change event then triggers
                // TweenPackValue.
                AddToPackValue(Presenter.CardValue(rewardsObjects[num].GetComponent<RewardCardHandlerPrefab>().Card));
            }
            else if (rewardsObjects[num].GetComponent<RewardStickerHandlerPrefab>() != null)
            {
                if (UseUITK) HideRevealCopiesUITK(); // non-card reward: no copies tag
                rewardsObjects[num].GetComponent<RewardStickerHandlerPrefab>().ShowSticker();
            }
            else if (rewardsObjects[num].GetComponent<RewardPrefab>() != null)
            {
                if (UseUITK) HideRevealCopiesUITK();
                rewardsObjects[num].GetComponent<RewardPrefab>().ShowReward();
            }
            if (num > 0)
            {
                if (rewardsObjects[num - 1].GetComponent<RewardCardHandlerPrefab>() != null)
                    rewardsObjects[num - 1].GetComponent<RewardCardHandlerPrefab>().HideCard();
                else if (rewardsObjects[num - 1].GetComponent<RewardStickerHandlerPrefab>() != null)
                    rewardsObjects[num - 1].GetComponent<RewardStickerHandlerPrefab>().HideSticker();
                else if (rewardsObjects[num - 1].GetComponent<RewardPrefab>() != null)
                    rewardsObjects[num - 1].GetComponent<RewardPrefab>().HideReward();
            }
            // The stack is re-laid from the current index, which moves to Z 0, and each later one
            // sits 0.3 further; with num = 2, index 4 moves to 0.6 over 0.2 s.
            for (int index = num; index < rewardsObjects.Count; ++index)
            {
                LeanTween.cancel(rewardsObjects[index]);
                LeanTween.moveLocalZ(rewardsObjects[index], (index - num) * 0.3f, 0.2f);
            }
            Presenter.Advance();
            // The delayed call does nothing if the view was hidden or its objects cleared within
            // those 1.5 s.
            if (Presenter.Auto)
                LeanTween.delayedCall(1.5f, () =>
                {
                    if (!gameObject.activeSelf || rewardsObjects == null) return;
                    ShowNextReward();
                });
        }
        else
        {
            // The presenter decides whether this list ends in a summary or closes directly.
            if (!Presenter.SummaryAfterLast)
            {
                OnAfterSummary();
                return;
            }
            ShowRewardsSummary();
        }
    }

    /// <summary>
    /// The presenter is told whether a pack is still unopened and decides whether this tap may
    /// reveal.
    /// </summary>
    public void OnTouch()
    {
        if (!Presenter.CanTap(currentCardPackInRewardsPrefab != null)) return;
        ShowNextReward();
    }

    #region Summary
    /// <summary>
    /// Both paths ask the presenter to build the summary first; the uGUI path instantiates one
    /// prefab per reward and per unique card into the summary layout.
    /// </summary>
    private void ShowRewardsSummary()
    {
        if (UseUITK) { Presenter.BuildSummary(); ShowSummaryUITK(); return; }
        Presenter.BuildSummary();
        summaryPopup.Show(false);
        summaryPopup.OnClose = OnAfterSummary;
        foreach (var kv in Presenter.RewardsSummary)
            Instantiate(rewardInSummaryPrefab, summaryLayout, false).GetComponent<RewardInSummaryPrefab>().SetReward(kv.Key, kv.Value);
        foreach (var kv in Presenter.CardsSummaryByName())
            Instantiate(cardInSummaryPrefab, summaryLayout, false).GetComponent<CardInSummaryPrefab>().SetCard(kv.Key, kv.Value);
    }

    /// <summary>
    /// Shared exit for both paths. It tears down the overlay, clears the legacy summary and
    /// deactivates the object, which runs OnDisable. It then calls the stored callback once and
    /// tells the presenter the screen closed.
    /// </summary>
    public void Hide()
    {
        Presenter.ResetClosing();
        HideSummaryUITK();
        OnHideRewardsUITK();
        if (summaryScroll != null)
            summaryScroll.verticalNormalizedPosition = 1f;
        if (summaryLayout != null)
        {
            foreach (Transform child in summaryLayout)
                Destroy(child.gameObject);
        }
        if (summaryPopup != null)
            summaryPopup.Hide(false);
        gameObject.SetActive(false);
        if (onRewardsShown != null)
        {
            onRewardsShown();
            onRewardsShown = null;
        }
        Presenter.Closed();
    }
    #endregion

    #region Packvalue
    /// <summary>
    /// Goes through the presenter, whose change event starts the tween.
    /// </summary>
    public void AddToPackValue(long v) => Presenter.AddToPackValue(v);

    /// <summary>
    /// The value tween waits 0.4 s and runs for 0.45 s with cubic ease-out, updating both the
    /// legacy text and the overlay label. From 120 to 300, the overlay also shows "+180" when the
    /// tween starts.
    /// </summary>
    void TweenPackValue(long from, long to)
    {
        var anchor = packValueText != null ? packValueText.gameObject : gameObject;
        // Cancelling on the anchor also drops the delayed feedback from an earlier call, so rapid
        // gains do not stack animations.
        LeanTween.cancel(anchor);
        LeanTween.value(anchor, (float value) =>
        {
            if (packValueText != null) packValueText.text = BradaRio.GetCleanNumber(value);
            SetPackValueUITK(BradaRio.GetCleanNumber(value));
        }, from, to, 0.45f).setDelay(0.4f).setEase(LeanTweenType.easeOutCubic);
        if (UseUITK) LeanTween.delayedCall(anchor, 0.4f, () => PackValueFeedbackUITK(to - from));
        if (packValueText != null)
        {
            LeanTween.scale(packValueText.gameObject, Vector3.one * 1.1f, 0.2f).setDelay(0.2f);
            LeanTween.scale(packValueText.gameObject, Vector3.one, 0.2f).setDelay(0.5f);
        }
    }
    #endregion

    /// <summary>
    /// Ignored while a pack is still unopened; otherwise it jumps straight to the summary.
    /// </summary>
    public void OnSkipOpening()
    {
        if (currentCardPackInRewardsPrefab != null) return;
        ShowRewardsSummary();
    }

    /// <summary>
    /// The presenter toggles auto and reports whether the reveal should advance right away.
    /// </summary>
    public void OnAutoOpen()
    {
        if (Presenter.ToggleAuto(currentCardPackInRewardsPrefab != null)) ShowNextReward();
    }

    /// <summary>
    /// Without a legacy label only the overlay button is refreshed; otherwise the label gets green
    /// or red rich-text colour tags and the overlay is refreshed as well.
    /// </summary>
    void RefreshAutoButton()
    {
        if (autoText == null)
        {
            RefreshAutoUITK();
            return;
        }
        autoText.text = T._("Automatic") + " : " + (Presenter.Auto ? "<color=green>" + T._("ON") + "</color>" : "<color=red>" + T._("OFF") + "</color>");
        RefreshAutoUITK();
    }

    /// <summary>
    /// Hides the rewards only when the presenter actually opened the notifications.
    /// </summary>
    public void OnNotifications()
    {
        if (Presenter.OpenNotifications()) Hide();
    }

    public void OnAfterSummary()
    {
        // BeginClosing gates the close sequence; when it returns false, for example on a repeated
        // close, nothing happens.
        if (!Presenter.BeginClosing()) return;
        if (UseUITK) { FlyCardsToCollectionUITK(Hide); return; }
        // Legacy close: after 0.1 s the reward objects are destroyed. Without a collection button
        // it hides 0.25 s later. Otherwise the button pops open over 0.25 s and a card sprite
        // flies to it; 0.75 s later the button collapses and the view hides after another 0.25 s.
        LeanTween.delayedCall(0.1f, () =>
        {
            foreach (Transform child in rewardsLayout)
                Destroy(child.gameObject);
            if (collectionButtonLayout == null)
            {
                LeanTween.delayedCall(0.25f, Hide);
            }
            else
            {
                LeanTween.scaleY(collectionButtonLayout, 1f, 0.25f).setEase(LeanTweenType.easeOutBack);
                var fx = GenericFXsUI.Instance;
                fx.SpawnImageFromCameraPosition(camera, cardSlotSprite, Vector3.zero, collectionButton.transform.position + new Vector3(0f, 0f, 20f), 0.5f, 3, 0);
                LeanTween.delayedCall(0.75f, () =>
                {
                    LeanTween.scaleY(collectionButtonLayout, 0.0f, 0.25f).setEase(LeanTweenType.easeInBack);
                    LeanTween.delayedCall(0.25f, Hide);
                });
            }
        });
    }
    #region Slider Pack
    /// <summary>
    /// Above 0.8 the pack opens: the legacy slider hides, the background fades to white, and the
    /// pack runs its finish animation. Clearing currentCardPackInRewardsPrefab in its callback is
    /// what lets taps and skip work from then on.
    /// </summary>
    public void OnSlidePack(float slideAmount)
    {
        if (currentCardPackInRewardsPrefab == null) return;
        if (slideAmount > 0.8f)
        {
            if (cardPackOpeningSlider != null)
                cardPackOpeningSlider.gameObject.SetActive(false);
            if (bgImg != null)
                LeanTween.color(bgImg.rectTransform, Color.white, 0.1f);
            RewardsSvc.Sound.PlaySFX("pack_cut");
            Telemetry.ScreenView("pack_opening");
            // After the pack is gone, the overlay shows the face-down stage and waits for a tap,
            // while the uGUI path reveals the first reward at once.
            currentCardPackInRewardsPrefab.OnFinishOpenPack(() =>
            {
                Destroy(currentCardPackInRewardsPrefab.gameObject);
                currentCardPackInRewardsPrefab = null;
                if (UseUITK)
                {
                    ShowRevealChromeUITK();
                    SetFaceDownUITK(true);      // face-down stage until the first tap
                    return;
                }
                ShowNextReward();
            });
        }
        else
        {
            currentCardPackInRewardsPrefab.SetSlideValue(slideAmount);
            // The legacy background darkens with the swipe: a value of 0.6 gives grey 1 − 0.6/1.5
            // = 0.6, and the most it reaches before commit is about 0.47 at 0.8.
            if (bgImg != null)
                bgImg.color = new Color(1f - slideAmount / 1.5f, 1f - slideAmount / 1.5f, 1f - slideAmount / 1.5f, 1f);
        }
    }
    #endregion
}
