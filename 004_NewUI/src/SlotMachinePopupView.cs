/*
 * Runs two slot-popup effects in UI Toolkit and a happy-hour indicator, and holds the tuning
 * constants and state fields grouped by region. The blaze transition renders a shader material
 * into a RenderTexture each frame; the view shows that texture in a full-cover overlay while
 * blazeProgress animates from 0 to 1 to hide the screen, then from 1 to 0 to reveal it. A close
 * call must come before its open call, and the screen swap belongs in the close callback. Coin
 * fly-ins spawn animated elements over the machine and fly them along curved paths into the
 * balance counter, which pulses as each coin lands. The happy-hour button fetches a snapshot from
 * SlotSvc and refreshes its label every second, fetching again when an open interval or the day
 * runs out.
 */
using NewUI;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using UR.Game.Screens.SlotMachine;
using Random = UnityEngine.Random;

public partial class SlotMachinePopupView : MonoBehaviour, ISlotMachinePopupViewCompositionHost
{
    #region sneaky fields
    /// <summary>
    /// Length in milliseconds of the 0-to-1 rise in EyeMaskCloseUITK; BLAZE_SINK_MS times the
    /// 1-to-0 sink in EyeMaskOpenUITK.
    /// </summary>
    private const int BLAZE_RISE_MS       = 520;
    private const int BLAZE_SINK_MS       = 560;
    // The blaze renders into a real texture at half the screen's pixel
    // density, capped in size.
    private const float BLAZE_PIXEL_SHARE = 0.5f;
    /// <summary>
    /// Upper limit for each side of the blaze texture; RenderBlazeUITK also sets a lower limit of
    /// 16 px.
    /// </summary>
    private const int   BLAZE_MAX_PX      = 900;
    /// <summary>
    /// Full-cover overlay that shows the blaze texture; null until BuildBlazeUITK runs, and every
    /// blaze method checks for that.
    /// </summary>
    private VisualElement uiBlaze;
    /// <summary>
    /// Per-view copy of the loaded material, so the SetColor and SetFloat calls here don't change
    /// the shared asset.
    /// </summary>
    private Material blazeMat;
    /// <summary>
    /// Owned by this view: RenderBlazeUITK replaces it when the size changes, and StopBlazeUITK
    /// frees it.
    /// </summary>
    private RenderTexture blazeRT;
    // Scheduled tick that re-renders the blaze every frame while it shows.
    private IVisualElementScheduledItem blazeTick;
    /// <summary>
    /// Value from 0 (no cover) to 1 (full cover), written by the animation callbacks and passed to
    /// the material on each render.
    /// </summary>
    private float blazeProgress;
    /// <summary>
    /// Needs uiRoot to be set. If the material asset fails to load, blazeMat stays null and both
    /// eye-mask methods run their callbacks at once with no effect.
    /// </summary>
    private void BuildBlazeUITK()
    {
        if (blazeMat == null)
        {
            Material blazeAsset = Resources.Load<Material>("VFX/TempleBlaze");
            if (blazeAsset != null) blazeMat = new Material(blazeAsset);
        }
        uiBlaze = UITK.E("slot-blaze");
        // Pointer events pass through the overlay, so it never takes clicks meant for the elements
        // below it.
        uiBlaze.pickingMode = PickingMode.Ignore;
        uiBlaze.style.position = Position.Absolute;
        uiBlaze.style.left = 0;
        uiBlaze.style.right = 0;
        uiBlaze.style.top = 0;
        uiBlaze.style.bottom = 0;
        // Stretches the texture to fill the element, so the reduced-resolution render is scaled up
        // to the element's full size.
        uiBlaze.style.backgroundSize =
            new BackgroundSize(Length.Percent(100), Length.Percent(100));
        // Hidden until a close or open transition shows it.
        uiBlaze.style.display = DisplayStyle.None;
        // If the overlay leaves its panel, the tick stops and the texture is freed, so nothing
        // keeps rendering for a detached element.
        uiBlaze.RegisterCallback<DetachFromPanelEvent>(_ => StopBlazeUITK());
        uiRoot.Add(uiBlaze);
    }

    /// <summary>
    /// true picks the Fury colors and false picks the Classic colors; without a material nothing
    /// happens.
    /// </summary>
    private void SetBlazePalette(bool red)
    {
        if (blazeMat == null) return;
        blazeMat.SetColor(BlazeCoreId, red ? FuryCore : ClassicCore);
        blazeMat.SetColor(BlazeMidId,  red ? FuryMid  : ClassicMid);
        blazeMat.SetColor(BlazeTipId,  red ? FuryTip  : ClassicTip);
    }

    /// <summary>
    /// Texture size follows the element's on-screen pixels times BLAZE_PIXEL_SHARE. Example: an
    /// element 800 panel units wide, a panel 800 wide and Screen.width 1600 give a factor of 2, so
    /// 800*2*0.5 = 800 px; at Screen.width 2400 the result of 1200 is clamped to 900.
    /// </summary>
    private void RenderBlazeUITK()
    {
        // Renders nothing while the overlay is missing or not attached to a panel.
        if (uiBlaze == null || blazeMat == null || uiBlaze.panel == null) return;
        float elementWidth = uiBlaze.resolvedStyle.width;
        float elementHeight = uiBlaze.resolvedStyle.height;
        // Skips sizes of 1 or less, for example before layout has given the element a real size.
        if (elementWidth <= 1f || elementHeight <= 1f) return;
        float panelWidth = uiBlaze.panel.visualTree.worldBound.width;
        // Converts panel units to screen pixels; a panel width of 1 or less falls back to a factor
        // of 1, which avoids dividing by a near-zero width.
        float panelToScreen = panelWidth > 1f ? Screen.width / panelWidth : 1f;
        int textureWidth = Mathf.Clamp(
            Mathf.RoundToInt(elementWidth * panelToScreen * BLAZE_PIXEL_SHARE),
            16, BLAZE_MAX_PX);
        int textureHeight = Mathf.Clamp(
            Mathf.RoundToInt(elementHeight * panelToScreen * BLAZE_PIXEL_SHARE),
            16, BLAZE_MAX_PX);
        // Reallocate only when the rounded size changes.
        if (blazeRT == null || blazeRT.width != textureWidth
            || blazeRT.height != textureHeight)
        {
            // Releases and destroys the old texture before it is replaced, so GPU memory doesn't
            // build up on each resize.
            if (blazeRT != null)
            {
                blazeRT.Release();
                Destroy(blazeRT);
            }
            // ARGB32 with no depth buffer, because a full-screen Blit doesn't need one.
            blazeRT = new RenderTexture(textureWidth, textureHeight, 0,
                RenderTextureFormat.ARGB32) { name = "TempleBlaze" };
            blazeRT.Create();
            // Points the background at the new texture; the old binding referred to the texture
            // just destroyed.
            uiBlaze.style.backgroundImage =
                new StyleBackground(Background.FromRenderTexture(blazeRT));
        }
        blazeMat.SetFloat(BlazeProgressId, blazeProgress);
        // Passes the element's width-to-height ratio, e.g. 800x400 gives 2.
        blazeMat.SetFloat(BlazeAspectId, elementWidth / elementHeight);
        // The material draws the effect itself; the black texture only serves as the Blit source.
        Graphics.Blit(Texture2D.blackTexture, blazeRT, blazeMat);
        // The style doesn't change when only the texture contents do, so the repaint has to be
        // requested here.
        uiBlaze.MarkDirtyRepaint();
    }

    /// <summary>
    /// Pauses any running tick first so two ticks never render at once; Every(0) repeats on each
    /// scheduler update.
    /// </summary>
    private void StartBlazeTick()
    {
        blazeTick?.Pause();
        blazeTick = uiBlaze.schedule.Execute(RenderBlazeUITK).Every(0);
    }

    /// <summary>
    /// Each step checks for null first, so calling this again, or before anything started, does no
    /// harm.
    /// </summary>
    private void StopBlazeUITK()
    {
        blazeTick?.Pause();
        blazeTick = null;
        if (blazeRT != null)
        {
            blazeRT.Release();
            Destroy(blazeRT);
            blazeRT = null;
        }
        if (uiBlaze != null)
        {
            uiBlaze.style.display = DisplayStyle.None;
            uiBlaze.style.backgroundImage = StyleKeyword.None;
        }
    }

    // The blaze rises over the cabinet, then the callback swaps the screen
    // behind it.
    private void EyeMaskCloseUITK(Action cb)
    {
        // The sound plays only when entering bonus mode, not when leaving it.
        if (!uitkBonusMode) SlotSvc.Sound?.PlaySFX("temple_fire_mode", 1f);
        // With no overlay or material, the callback runs at once and the screen swaps without a
        // transition.
        if (uiBlaze == null || blazeMat == null)
        {
            cb?.Invoke();
            return;
        }
        SetBlazePalette(!uitkBonusMode);   // go INTO bonus = red, out = gold
        // Moves the overlay above any siblings added after it was built.
        uiBlaze.BringToFront();
        uiBlaze.style.display = DisplayStyle.Flex;
        blazeProgress = 0f;
        StartBlazeTick();
        // Renders once right away so the overlay shows progress 0 before the first scheduled tick.
        RenderBlazeUITK();
        uiBlaze.experimental.animation
            .Start(0f, 1f, BLAZE_RISE_MS,
                (VisualElement _, float v) => { blazeProgress = v; })
            .Ease(Easing.OutQuad)
            .OnCompleted(() =>
            {
                blazeProgress = 1f;   // full cover must be exact, not ~0.99
                // Renders the full-cover frame before the callback, so the screen swap happens
                // fully hidden; the tick keeps running for the open call that follows.
                RenderBlazeUITK();
                cb?.Invoke();
            });
    }

    // The blaze sinks away to reveal the new screen.
    private void EyeMaskOpenUITK(Action cb)
    {
        // Same fallback as the close call: with no overlay or material, the callback runs without
        // a transition.
        if (uiBlaze == null || blazeMat == null)
        {
            cb?.Invoke();
            return;
        }
        uiBlaze.style.display = DisplayStyle.Flex;
        // Usually the tick from the close call is still running, so it is reused; a new tick
        // starts only when none exists.
        if (blazeTick == null) StartBlazeTick();
        uiBlaze.experimental.animation
            .Start(1f, 0f, BLAZE_SINK_MS,
                (VisualElement _, float v) => { blazeProgress = v; })
            .Ease(Easing.InQuad)
            .OnCompleted(() =>
            {
                // Stops rendering, frees the texture and hides the overlay before the caller
                // continues.
                StopBlazeUITK();
                cb?.Invoke();
            });
    }

    /// <summary>
    /// Lower and upper limits for the number of coins in one fly-in.
    /// </summary>
    private const int FlyCoinsMin   = 8;
    private const int FlyCoinsMax   = 24;
    /// <summary>
    /// Base coin size in pixels; each coin is scaled by a random factor from 0.75 to 1.1.
    /// </summary>
    private const float FlyCoinSize = 162f;

    private void FlyCoinsToBalanceUITK(long gain)
    {
        // No coins for a gain of zero or less, or while the machine or sheet is missing or
        // detached.
        if (gain <= 0 || uiMachine == null || uiSheet == null
            || uiSheet.panel == null) return;
        // Prefer the top-bar Clintz anchor; fall back to the slot's own
        // counter if the top bar is not shown.
        VisualElement target = null;
        var anchor = SlotSvc.TopBar != null
            ? SlotSvc.TopBar.ClintzAnchor : null;
        // The top-bar anchor is used only if it is on the same panel as the sheet, shown as Flex,
        // and has a width; otherwise the coordinate conversion and the landing point would not
        // match.
        if (anchor != null && anchor.panel == uiSheet.panel
            && anchor.resolvedStyle.display == DisplayStyle.Flex
            && anchor.worldBound.width > 0f) target = anchor;
        else if (uiClintz != null
            && uiClintz.worldBound.width > 0f) target = uiClintz;
        if (target == null) return;
        // Fly layer = the direct child of the panel root that holds the
        // target, so coins can land on elements inside the top bar.
        VisualElement flyLayer = target;
        // Climbs from the target to the ancestor just below the panel root. Coins added there
        // share a coordinate space that covers both the machine and the target.
        while (flyLayer.parent != null && flyLayer.parent != target.panel.visualTree)
            flyLayer = flyLayer.parent;
        Rect machine = uiMachine.worldBound;
        Rect balance = target.worldBound;
        // A zero-width machine gives no area to spawn coins in.
        if (machine.width <= 0f) return;
        Vector2 to = flyLayer.WorldToLocal(balance.center);
        // Count grows with the order of magnitude of the gain: a gain of 1 gives 8, 1000 gives
        // 8+floor(7.5) = 15, and 10,000,000 gives 8+17 = 25, clamped to 24.
        int count = Mathf.Clamp(FlyCoinsMin
            + Mathf.FloorToInt(Mathf.Log10(Mathf.Max(1f, gain)) * 2.5f),
            FlyCoinsMin, FlyCoinsMax);
        for (int i = 0; i < count; i++)
        {
            // Spawn points are random, within the middle 60% of the machine's width and the middle
            // 50% of its height.
            Vector2 from = flyLayer.WorldToLocal(new Vector2(
                Random.Range(machine.xMin + machine.width * 0.2f,
                             machine.xMax - machine.width * 0.2f),
                Random.Range(machine.yMin + machine.height * 0.25f,
                             machine.yMax - machine.height * 0.25f)));
            float size = FlyCoinSize * Random.Range(0.75f, 1.1f);
            var coin = RewardAnim.Element(RewardAnim.Kind.CoinSpin, "slot-fly-coin");
            coin.style.position = Position.Absolute;
            coin.style.width = size;
            coin.style.height = size;
            coin.style.left = from.x - size * 0.5f;
            coin.style.top = from.y - size * 0.5f;
            // Coins start invisible and fade in during their animation.
            coin.style.opacity = 0f;
            flyLayer.Add(coin);
            // Control point of a quadratic Bezier: 30% of the way across toward the target plus up
            // to 120 px of jitter, and 60 to 180 px above the higher end (smaller y is higher).
            // This makes each coin arc upward.
            Vector2 ctrl = new Vector2(
                Mathf.Lerp(from.x, to.x, 0.3f) + Random.Range(-120f, 120f),
                Mathf.Min(from.y, to.y) - Random.Range(60f, 180f));
            // Flight time is a random 620 to 820 ms. The start delay grows by 45 per coin: 1, 46,
            // 91 for the first three.
            int dur = Mathf.RoundToInt(Random.Range(620f, 820f));
            // Each coin starts on a later frame, staggered by its index.
            UITK.Once(coin, () => coin.experimental.animation
                .Start(0f, 1f, dur, (VisualElement e, float t) =>
                {
                    // Squaring t makes the coin start slowly and speed up: at t = 0.5 it has
                    // covered u = 0.25 of the curve parameter.
                    float u = t * t;
                    // Standard quadratic Bezier from `from` through `ctrl` to `to`; the size
                    // offset keeps the coin's center on the path.
                    Vector2 p = (1f - u) * (1f - u) * from
                              + 2f * (1f - u) * u * ctrl + u * u * to;
                    e.style.left = p.x - size * 0.5f;
                    e.style.top = p.y - size * 0.5f;
                    // Fades in over the first 12% of the flight: at t = 0.06 opacity is 0.5, and
                    // from t = 0.12 it is 1.
                    e.style.opacity = Mathf.Clamp01(t / 0.12f);
                    // Shrinks from full size to 45% on arrival.
                    float s = Mathf.Lerp(1f, 0.45f, u);
                    e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                })
                .Ease(Easing.Linear)
                .OnCompleted(() =>
                {
                    // Removes each coin when it lands, and the target pulses once per coin, so
                    // larger gains give more pulses.
                    coin.RemoveFromHierarchy();
                    Bump(target);
                })
            , 1 + i * 45);
        }
    }

    // Balance receiving the fly-in: quick swell, settle.
    private static void Bump(VisualElement target)
    {
        // Does nothing for a missing or detached target.
        if (target == null || target.panel == null) return;
        target.experimental.animation
            .Start(0f, 1f, 160, (VisualElement e, float t) =>
            {
                // Scale rises along a half sine wave: 1.12 at t = 0.5, back to exactly 1 at t = 1,
                // so the target ends at its normal size.
                float s = 1f + 0.12f * Mathf.Sin(t * Mathf.PI);
                e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
            });
    }
    #endregion

    #region accessors

    /// <summary>
    /// Explicit interface members give the composition host access to private fields and methods
    /// without making them public on the class.
    /// </summary>
    UIDocument ISlotMachinePopupViewCompositionHost.uiDocument => uiDocument;

    Label ISlotMachinePopupViewCompositionHost.uiClintz => uiClintz;

    Label ISlotMachinePopupViewCompositionHost.uiSpinBtn => uiSpinBtn;

    void ISlotMachinePopupViewCompositionHost.CloseSlotUITK() => CloseSlotUITK();

    /// <summary>
    /// Reads the TopBarView singleton directly and returns null when there is no instance.
    /// </summary>
    VisualElement ISlotMachinePopupViewCompositionHost.TopBarClintzAnchor
        => NewUI.TopBarView.Instance != null
            ? NewUI.TopBarView.Instance.ClintzAnchor : null;


    #endregion

    #region happy hour

    private VisualElement uiHappyBtn;
    private Label uiHappyName;
    private Label uiHappyValue;
    /// <summary>
    /// Last snapshot from SlotSvc.GetHappyHour; null until the first reply arrives, and the tick
    /// does nothing until then.
    /// </summary>
    private TempleHappyHour happyHour;
    /// <summary>
    /// Earliest snapshot time at which another re-fetch may fire; it is set 15 ahead of Now after
    /// each fetch so the once-a-second tick doesn't request every second.
    /// </summary>
    private long happyHourRereadAt;
    private UIDocument hhDocument;
    private VisualElement hhRoot;
    private VisualElement hhScrim;
    private VisualElement hhSheet;
    private ScrollView hhBody;
    private Label hhCountdown;

    /// <summary>
    /// The button stays hidden until ApplyHappyHourUITK finds a visible state; its label refreshes
    /// on a 1000 ms schedule tied to the button element.
    /// </summary>
    private VisualElement BuildHappyHourBtnUITK(string classes)
    {
        VisualElement btn = UITK.E("btn block slot-hh " + classes);
        btn.Add(UITK.L("fas slot-hh-ic", "\uf79f"));
        uiHappyName = UITK.L("slot-hh-name",
            T._("Temple happy hour"));
        btn.Add(uiHappyName);
        uiHappyValue = UITK.L("slot-hh-val", "");
        btn.Add(uiHappyValue);
        UITK.OnClick(btn, OpenHappyHourSheetUITK);
        UITK.MakeNavigable(btn);
        btn.style.display = DisplayStyle.None;
        btn.schedule.Execute(TickHappyHourUITK).Every(1000);
        uiHappyBtn = btn;
        return btn;
    }

    /// <summary>
    /// The reply arrives through a callback; applying it there means the view always shows the
    /// latest snapshot it received.
    /// </summary>
    private void RefreshHappyHourUITK()
    {
        SlotSvc.GetHappyHour(h =>
        {
            happyHour = h;
            ApplyHappyHourUITK();
        });
    }

    /// <summary>
    /// Shows or hides the button from the snapshot. When hidden, it also closes the sheet; when
    /// visible, it refills the sheet only if the sheet is open (has the "on" class).
    /// </summary>
    private void ApplyHappyHourUITK()
    {
        if (uiHappyBtn == null) return;
        bool visible = happyHour != null && !happyHour.IsHidden;
        uiHappyBtn.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        // Runs before the early return so the value label is updated in both cases.
        TickHappyHourUITK();
        if (!visible) { CloseHappyHourSheetUITK(); return; }
        if (hhSheet != null && hhSheet.ClassListContains("on"))
            FillHappyHourSheetUITK();
    }

    private void TickHappyHourUITK()
    {
        // Gauge mode shows a percentage, the "open" state shows a countdown, and any other state
        // leaves the text empty, which hides the label.
        if (happyHour == null || uiHappyValue == null) return;
        string v = "";
        if (happyHour.IsGauge)
            v = happyHour.GaugePercent + "%";
        else if (happyHour.State == "open")
        {
            // Seconds left in the current interval; e.g. 125 shows "00:02:05", and a negative
            // value shows zeros.
            long left = happyHour.EndsAt - happyHour.Now;
            v = Clock(left);
            // Mirror the countdown into the open sheet
            if (hhCountdown != null) hhCountdown.text = v;
            // Interval end passed: re-read the truth - whether the
            // next interval is about to open or the day just used up
            // its last one (the clock alone could never tell which).
            bool dayDone = happyHour.TodayEndsAt > 0
                && happyHour.Now >= happyHour.TodayEndsAt;
            // A fetch fires only after expiry, at most once per 15 units of snapshot time, and
            // only while the view's GameObject is active.
            if ((left <= 0 || dayDone)
                && happyHour.Now >= happyHourRereadAt && gameObject.activeInHierarchy)
            {
                happyHourRereadAt = happyHour.Now + 15;
                RefreshHappyHourUITK();
            }
        }
        uiHappyValue.text = v;
        uiHappyValue.style.display = string.IsNullOrEmpty(v)
            ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // hh:mm:ss, clamped at zero
    private static string Clock(long seconds)
    {
        // Example: 3725 gives "01:02:05". Hours are not wrapped at 24, so 90000 gives "25:00:00".
        if (seconds < 0) seconds = 0;
        return (seconds / 3600).ToString("00") + ":"
             + (seconds % 3600 / 60).ToString("00") + ":"
             + (seconds % 60).ToString("00");
    }
    #endregion

    #region landscape phone frame
    // Title rect as fractions of the landscape art.
    private const float LAND_TITLE_L  = 0.272f;
    private const float LAND_TITLE_T  = 0.025f;
    private const float LAND_TITLE_B  = 0.142f;
    /// <summary>
    /// Title-area fractions for the landscape frame; LAND_TITLE_R and LAND_TITLE_CY are declared
    /// with the landscape art constants below.
    /// </summary>
    private VisualElement titleShake;
    #endregion

    #region autospin halo
    private VisualElement autoHalo;
    private IVisualElementScheduledItem autoHaloPulse;
    /// <summary>
    /// Static, so one texture is shared by every instance of the view.
    /// </summary>
    private static Texture2D autoHaloTex;
    #endregion

    #region reel motion
    private const float REEL_SPEED       = 25f;   // cells per second
    private const float REEL_SPEED_FURY  = 30f;
    private const float REEL_ACCEL       = 160f;  // cells / s^2
    private const float REEL_ACCEL_FURY  = 220f;
    /// <summary>
    /// Each *_FURY constant in this group sits beside a plain one with the same role.
    /// </summary>
    private const float REEL_WIND_CELLS  = 0.32f;
    private const float REEL_WIND_S      = 0.10f;
    private const float REEL_LAUNCH_STAGGER_S = 0.030f;  // per column
    private const float REEL_HIT_SPEED   = 8f;
    private const float REEL_HIT_SPEED_FURY = 9.5f;
    private const float STOP_OMEGA       = 26f;
    private const float STOP_OMEGA_FURY  = 30f;
    private const float STOP_ZETA        = 0.55f;
    private const float STOP_ZETA_FURY   = 0.5f;
    private const float STOP_SETTLE_S    = 0.30f;
    private const int   REEL_MIN_CRUISE  = 4;
    private const int   REEL_STAGGER_CELLS = 6;
    private const float FURY_CRUISE_SHARE = 0.85f;
    private const float FURY_JOLT_CELLS = 0.04f;
    private const float FURY_JOLT_S     = 0.22f;
    private const float LANDING_S        = 0.30f;  // one nudge row's drop-in
    /// <summary>
    /// Example: at 0.002 s per px, a 100 px nudge slide takes 0.2 s.
    /// </summary>
    private const float NUDGE_DECEL_PX_PER_S = 0.002f;  // the nudge slide takes this many seconds per px
    private bool preRolled;
    private bool fxReduced;
    #endregion

    #region juice
    private const float SQUASH_S   = 0.24f;
    private const float SQUASH_X   = 0.06f;
    private const float SQUASH_Y   = 0.10f;
    private const float SQUASH_NOTABLE = 1.6f;
    private VisualElement uiFxLayer;
    private VisualElement uiSpinHalo;
    private VisualElement uiSpinWave;
    private VisualElement bigWinRays;
    private bool motionFury;
    private const float SPARK_PX = 6f;
    private int sparkNext;
    private int flareNext;
    private bool spinPressed;
    private bool spinLastHeld;
    private bool spinScaleOwned;
    private const float WIN_STAGGER_S = 0.06f;
    private int winCellCount;
    private int dimmedCount;
    #endregion

    #region win tiers
    private const float BIGWIN_SLAM_S = 0.26f;
    private const float BIGWIN_IMPACT_S = 0.12f;
    private const float BIGWIN_RING_S = 0.5f;
    private const float BIGWIN_SHAKE_S = 0.3f;
    private const float BIGWIN_BEAT_HZ = 2.2f;
    private const float BIGWIN_TILT = -3f;
    private const float BIGWIN_TIER_GROWTH = 0.08f;
    private VisualElement bigWinHead;
    private VisualElement bigWinRing;
    private int bigWinTier;
    private bool bigWinBurstDue;
    private int notableCount;
    private float notableT0;
    #endregion

    #region reel halo
    /// <summary>
    /// Static textures are shared by all instances rather than built for each view.
    /// </summary>
    private static Texture2D reelLightTex;
    private static Texture2D ringTex;
    private static Texture2D raysTex;
    private const int GLOW_SUPERSAMPLE = 2;
    private const float REEL_GLOW_RADIUS = 10f;
    private const float REEL_GLOW_FALLOFF = 5f;
    private const float REEL_GLOW_SLICE = 16f;
    #endregion

    #region win plate
    private const float PLATE_W       = 1983f;
    private const float PLATE_H       = 377f;
    private const float PLATE_STAGE_SHARE = 0.56f;
    /// <summary>
    /// A fraction, in contrast to the pixel sizes PLATE_W and PLATE_H, which have a width-to-height
    /// ratio of about 5.26.
    /// </summary>
    private const float PLATE_MAX_SHEET_H = 0.24f;
    private const float PLATE_KEY_MIN    = 10f;
    private const float PLATE_VALUE_MIN  = 12f;
    private const float PLATE_MIN_W      = 760f;
    private const float PLATE_BAL_REF_K  = 0.48f;
    private const float PLATE_BAL_CX = 1890f;
    private const float PLATE_BAL_BOTTOM = 118f;
    private UnityEngine.UIElements.Image uiPlateImg;
    private string plateSkin;
    private VisualElement uiBonusGlow;
    private bool plateSpinning;
    private float plateK;
    #endregion

    #region screen fx
    /// <summary>
    /// Screen-fx textures also render at half pixel density, matching BLAZE_PIXEL_SHARE.
    /// </summary>
    private const float SCREEN_FX_PIXEL_SHARE = 0.5f;   // same texture model as the blaze
    private const float SCREEN_FIRE_COVER     = 0.42f;
    private const float SCREEN_FIRE_RISE_S    = 0.90f;
    private VisualElement uiScreenFx;
    private FxLayer stormLayer;
    private FxLayer fireLayer;
    private Material screenStormMat;
    private Material screenFuryMat;
    private IVisualElementScheduledItem screenFxTick;
    private float fireCover;
    private float fireCoverTarget;
    #endregion

    #region session counters
    private const float SESS_DRAG_SLOP = 6f;
    private const float SESS_EDGE      = 8f;

    private VisualElement uiSessPanel, uiSessBody, uiSessHead;
    private VisualElement uiSessTopGuard, uiSessBounds, uiSessFloor, uiSessAvoid;
    private Label uiSessTitle;
    private Label uiSessNetHead;
    private Label uiSessFoldIc;
    private Label uiSpSpins, uiSpFree, uiSpBets, uiSpWon,
            uiSpNet, uiSpReturn, uiSpBest, uiSpBestX,
            uiSpBonuses, uiSpBig, uiSpClintz;

    /// <summary>
    /// Folded, moved and saved flags for the session counter panel, next to its position fraction
    /// and press data.
    /// </summary>
    private bool sessFolded, sessMoved, sessSaved;
    private Vector2 sessFrac, sessPressAt, sessPressPos;
    #endregion

    #region smoke caustics
    private const float SMOKE_BAND_LAND   = 0.3f;
    private const float SMOKE_BAND_PORT   = 0.22f;
    private const float SMOKE_PIXEL_SHARE = 0.25f;
    /// <summary>
    /// Smoke uses a quarter pixel share, with each texture side capped at 512 px.
    /// </summary>
    private const int   SMOKE_MAX_PX      = 512;
    private const int   SMOKE_FRAME_MS    = 33;
    private const float SMOKE_SPEED       = 1f;
    private const float SMOKE_SPEED_FURY  = 1.7f;
    private const float SMOKE_OPACITY     = 0.6f;
    private const float SMOKE_OPACITY_FURY = 0.7f;
    private VisualElement uiSmoke;
    private Material smokeMat;
    private RenderTexture smokeRT;
    private IVisualElementScheduledItem smokeTick;
    #endregion

    #region inspector fields
    /// <summary>
    /// These are filled in from the Unity Inspector through serialization, not in code.
    /// </summary>
    [Header("UI Toolkit")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private StyleSheet uiTheme;
    [Header("UITK slot sprites (copy of the prefab arrays)")]
    [SerializeField] private Sprite[] uiIcons;
    [SerializeField] private Sprite[] uiBlurred;
    [SerializeField] private Sprite[] uiNudges;
    [Header("UITK decorative backgrounds")]
    [SerializeField] private Sprite bgClassic;
    [SerializeField] private Sprite bgBonus;
    [Header("UITK landscape skin (desktop/WebGL only)")]
    [SerializeField] private Sprite bgClassicLand;
    [SerializeField] private Sprite bgBonusLand;
    [Header("UITK portrait title (mobile only)")]
    [SerializeField] private Sprite titleArt;
    #endregion

    #region state
    private VisualElement uiRoot;
    private VisualElement uiSheet, uiBgImg, uiMachine, uiBonusRow;
    private Image uiFrameImg;
    /// <summary>
    /// Fixed layout step in UI units, alongside the reel slack and win scale constants.
    /// </summary>
    private const float STEP = 56f;
    private const float  REEL_SLACK = 0f;
    private const float WIN_SCALE = 1.2f;
    private Label uiClintz;
    private Label uiBetVal;
    private Label uiSpinLabel;
    private Label uiSpinsCount;
    private Label uiBetCount;
    private Label uiWinCount;
    private Label uiBonusLeft;
    private VisualElement uiBetChips;
    private Label uiSpinBtn;
    private Label uiBonusMult;
    private Label uiAutoBtn;
    private long uitkShownClintz;
    private VisualElement uiBal;
    private VisualElement uiBetRow;
    private VisualElement uiCtrl;
    private VisualElement uiInfoBtn;
    #endregion

    #region landscape art
    private VisualElement uiLandStage;
    private VisualElement uiLandBar;
    private const float LAND_BAL_GAP = 10f;
    private const float LAND_ART_ASPECT = 0.47683924f;
    private const float LAND_HOLE_L = 0.2789f;
    private const float LAND_HOLE_R = 0.7209f;
    private const float LAND_HOLE_T = 0.2294f;
    private const float LAND_HOLE_B = 0.778f;
    private const float LAND_SCREEN_T = 0.1700f;
    private const float LAND_SCREEN_B = 0.8060f;
    private const float LAND_TITLE_R = 0.718f;
    private const float LAND_TITLE_CY = 0.088f;   // wordmark band center
    private const float LAND_INFO_GAP = 10f;

    private const float LAND_REELS_W = 280f;
    private const float LAND_REELS_LIFT = 0.035f;
    private const float LAND_REELS_H = 220f;
    #endregion

    #region state
    private bool spinHeld;
    #endregion

    #region timing constants
    private const int BONUS_BEAT_MS = 420;
    private const int SMALL_WIN_MS = 1000;

    private const float GOOD_WIN_SCALE = 1.35f;
    #endregion

    #region FX holds
    /// <summary>
    /// Counter of active holds, rather than a flag, so several effects can each add and remove a
    /// hold independently.
    /// </summary>
    private int uitkUnclipHolds;
    #endregion

    #region constants
    // Combo zoom
    private const int   COMBO_ZOOM_MIN_REELS = 3;
    private const int   COMBO_ZOOM_TOP_REELS = 5;
    private const float COMBO_ZOOM_AT_MIN = 1.07f;
    private const float COMBO_ZOOM_AT_TOP = 1.17f;
    private const float COMBO_ZOOM_PER_EXTRA_SYMBOL = 0.012f;
    private const float COMBO_ZOOM_MAX = 1.22f;
    private const float COMBO_ZOOM_RISE_MS = 110f;
    private const float COMBO_ZOOM_PAUSE_MS = 120f;
    private const float COMBO_ZOOM_HOLD_MS = 520f;
    private const float COMBO_ZOOM_FALL_MS = 350f;
    private const float COMBO_ZOOM_ORIGIN_X = 0.49989998f;
    private const float COMBO_ZOOM_ORIGIN_Y = 0.5037f;
    /// <summary>
    /// Start time and scheduled item for the combo zoom, plus an action kept for its hold phase.
    /// </summary>
    private float comboZoomT0;
    private IVisualElementScheduledItem comboZoomItem;
    private Action comboZoomOnHold;

    // Win multipliers
    private const int GOOD_WIN_MULTIPLIER = 3;
    private const int BIG_WIN_MULTIPLIER = 10;
    private const int MEGA_WIN_MULTIPLIER = 20;
    private const int SUPER_MEGA_WIN_MULTIPLIER = 40;
    private const int EPIC_WIN_MULTIPLIER = 100;
    private const int LEGENDARY_WIN_MULTIPLIER = 500;
    #endregion

    #region dependencies
    private SlotMachinePresenter presenter;
    /// <summary>
    /// The composition works through ISlotMachinePopupViewCompositionHost, which this class
    /// implements explicitly above.
    /// </summary>
    private ISlotMachinePopupViewComposition composition;
    #endregion

    #region prefab voice
    /// <summary>
    /// Resource path of the popup prefab.
    /// </summary>
    private const string PREFAB_PATH = "Views/Popup-View-SlotMachine";
    #endregion

    #region singleton
    /// <summary>
    /// Static single reference to the view, shared across the class.
    /// </summary>
    private static SlotMachinePopupView instance;
    #endregion
}
