using NewUI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI.Extensions;
using UnityEngine.UIElements;
using TMPro;

public partial class SlotMachinePopupView : MonoBehaviour, ISlotMachinePopupViewCompositionHost
{
    // ---------------------------------------------------------------
    // UITK full-screen atmosphere (storm wash + bonus fire cover)
    // ---------------------------------------------------------------
    /// <summary>One full-screen layer whose render is shown as the element's background image.</summary>
    private FxLayer NewFxLayer(Material mat)
    {
        var el = NewUI.UITK.E("slot-screen-fx-layer");
        el.pickingMode = PickingMode.Ignore;
        el.style.position = Position.Absolute;
        el.style.left = el.style.top = el.style.right = el.style.bottom = 0f;
        el.style.backgroundSize = new BackgroundSize(
            new Length(100, LengthUnit.Percent), new Length(100, LengthUnit.Percent));
        if (mat == null) el.style.display = DisplayStyle.None;
        return new FxLayer { El = el, Mat = mat };
    }

    private void SetScreenFxModeUITK(bool bonus)
    {
        fireCoverTarget = bonus ? SCREEN_FIRE_COVER : 0f;
        if (!DimensionalTransitionManager.CapableDevice)
        {
            fireCover = fireCoverTarget;
            // The cover just jumped - the still renders have to be drawn again.
            if (stormLayer != null) stormLayer.DrawnStill = false;
            if (fireLayer != null) fireLayer.DrawnStill = false;
        }
        ApplyFireCover();
    }

    /// <summary>Paint the fire cover onto the two layers: the storm fades out
    /// as the fire takes the screen, and each layer is hidden once it cannot
    /// be seen.</summary>
    private void ApplyFireCover()
    {
        float cover = Mathf.Clamp01(fireCover / SCREEN_FIRE_COVER);

        if (stormLayer != null && stormLayer.Mat != null)
        {
            // The element is hidden only once it can no longer be seen.
            stormLayer.El.style.opacity = 1f - cover;
            stormLayer.El.style.display = cover >= 0.999f ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (fireLayer != null && fireLayer.Mat != null)
        {
            fireLayer.Mat.SetFloat(ScreenFxProgressId, fireCover);
            fireLayer.El.style.display = fireCover > 0.001f ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>Per-frame while a screen FX is up: ease the fire cover toward
    /// its target, then render each live layer into its own render texture.</summary>
    private void RenderScreenFxUITK()
    {
        if (uiScreenFx == null || uiScreenFx.panel == null) return;

        if (!Mathf.Approximately(fireCover, fireCoverTarget))
        {
            float maxStep = 0.46666667f * Time.unscaledDeltaTime;
            fireCover = Mathf.MoveTowards(fireCover, fireCoverTarget, maxStep);
            ApplyFireCover();
        }

        float vw = uiScreenFx.resolvedStyle.width;
        float vh = uiScreenFx.resolvedStyle.height;
        if (vw <= 1f || vh <= 1f) return;   // not laid out yet
        // The shader works in panel units, so the px-per-unit converts to real pixels.
        float vt = uiScreenFx.panel.visualTree.worldBound.width;
        float ppu = vt > 1f ? Screen.width / vt : 1f;

        // Half resolution is plenty - the whole thing is blur.
        int pw = Mathf.Clamp(Mathf.RoundToInt(uiScreenFx.worldBound.width * ppu * 0.5f), 16, 1024);
        int ph = Mathf.Clamp(Mathf.RoundToInt(uiScreenFx.worldBound.height * ppu * 0.5f), 16, 1024);

        float aspect = vw / vh;
        RenderFxLayer(stormLayer, pw, ph, aspect);
        RenderFxLayer(fireLayer, pw, ph, aspect);
    }

    /// <summary>Render one layer's shader into its texture (reallocated on resize).
    /// On a device that is not capable, one still render is drawn and then kept
    /// (<see cref="FxLayer.DrawnStill"/>).</summary>
    private void RenderFxLayer(FxLayer layer, int pw, int ph, float aspect)
    {
        if (layer == null || layer.Mat == null || layer.El.resolvedStyle.display == DisplayStyle.None) return;

        if (layer.Rt == null || layer.Rt.width != pw || layer.Rt.height != ph)
        {
            if (layer.Rt != null) { layer.Rt.Release(); Object.Destroy(layer.Rt); }
            layer.Rt = new RenderTexture(pw, ph, 0, RenderTextureFormat.ARGB32) { name = "TempleScreenFx" };
            layer.Rt.Create();
            layer.DrawnStill = false;
            layer.El.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(layer.Rt));
        }

        bool capable = !DimensionalTransitionManager.CapableDevice;
        if (capable && layer.DrawnStill) return;   // still frame is already in the element

        // Set it here so it is right under the renderer whatever else ran before.
        layer.Mat.SetFloat(ScreenFxAspectId, aspect);
        var prev = RenderTexture.active;
        RenderTexture.active = layer.Rt;
        GL.Clear(false, true, Color.clear);
        RenderTexture.active = prev;
        Graphics.Blit(Texture2D.blackTexture, layer.Rt, layer.Mat);
        layer.El.MarkDirtyRepaint();
        if (capable) layer.DrawnStill = true;
    }

    private void ReleaseScreenFxUITK()
    {
        screenFxTick?.Pause();
        screenFxTick = null;
        foreach (var layer in new FxLayer[] { stormLayer, fireLayer })
        {
            if (layer?.Rt != null) { layer.Rt.Release(); Object.Destroy(layer.Rt); layer.Rt = null; }
        }
    }

    // ---------------------------------------------------------------
    // UITK session panel · dragged by its head, folded by a press on it
    // ---------------------------------------------------------------
    /// <summary>`topGuard` is the element whose bottom edge the panel may not rise above.</summary>
    private void BuildSessionPanelUITK(VisualElement topGuard)
    {
        uiSessTopGuard = topGuard;
        SlotMachinePopupView.SlotSvc.LoadSessionPanel(Composition.SessionPanelHome,
            Composition.SessionPanelFolded, out sessFrac, out sessFolded, out sessSaved);

        uiSessPanel = UITK.E("tsp ur-skin");
        uiSessHead  = UITK.E("tsp-head");
        uiSessHead.Add(DragHandleManipulator.CreateHandle("tsp-grip"));
        uiSessTitle    = UITK.L("tsp-t komik", "");
        uiSessNetHead  = UITK.L("tsp-net-h komik", "");
        uiSessFoldIc   = UITK.L("fa tsp-fold", "");
        uiSessHead.Add(uiSessTitle);
        uiSessHead.Add(uiSessNetHead);
        uiSessHead.Add(uiSessFoldIc);
        uiSessPanel.Add(uiSessHead);

        uiSessBody = UITK.E("tsp-body");
        uiSpSpins  = SessRow(T._("Spins"),         out _);
        uiSpFree   = UITK.L("tsp-sub", "");
        uiSessBody.Add(uiSpFree);
        uiSpBets   = SessRow(T._("Bets"),          out VisualElement betsCell);
        betsCell.Add(UITK.CurrencyIcon(UITK.Currency.Clintz, 14f));
        uiSpWon    = SessRow(T._("Winnings"),      out VisualElement wonCell);
        wonCell.Add(UITK.CurrencyIcon(UITK.Currency.Clintz, 14f));
        uiSessBody.Add(UITK.E("tsp-sep"));
        uiSpNet    = SessRow(T._("Balance"),       out VisualElement netCell);
        uiSpNet.AddToClassList("tsp-net");
        netCell.Add(UITK.CurrencyIcon(UITK.Currency.Clintz, REEL_GLOW_SLICE));
        uiSpReturn = SessRow(T._("Return"),        out _);
        uiSpBest   = SessRow(T._("Best win"),      out VisualElement bestCell);
        uiSpBestX  = UITK.L("tsp-x komik", "");
        bestCell.Add(uiSpBestX);
        uiSpBonuses = SessRow(T._("Bonus rounds"), out _);
        uiSpBig     = SessRow(T._("Big wins"),     out _);
        uiSessBody.Add(UITK.E("tsp-sep"));
        uiSpClintz  = SessRow(T._("Your Clintz"),  out VisualElement clintzCell);
        clintzCell.Add(UITK.CurrencyIcon(UITK.Currency.Clintz, 14f));
        uiSessPanel.Add(uiSessBody);

        uiSessHead.RegisterCallback<PointerDownEvent>(OnSessPointerDown);
        uiSessHead.RegisterCallback<PointerMoveEvent>(OnSessPointerMove);
        uiSessHead.RegisterCallback<PointerUpEvent>(OnSessPointerUp);
        uiSessHead.RegisterCallback<PointerCaptureOutEvent>(_ => EndSessDrag());
        uiSessPanel.RegisterCallback<GeometryChangedEvent>(_ => PlaceSessionPanelUITK());
        uiSheet.RegisterCallback<GeometryChangedEvent>(_ => PlaceSessionPanelUITK());
        // The panel's reach follows the floor band and the avoided area too.
        uiSessFloor?.RegisterCallback<GeometryChangedEvent>(_ => PlaceSessionPanelUITK());
        uiSessAvoid?.RegisterCallback<GeometryChangedEvent>(_ => PlaceSessionPanelUITK());
        uiSheet.Add(uiSessPanel);
        ApplySessFoldUITK();
        RefreshSessionPanelUITK();
    }

    private Label SessRow(string key, out VisualElement cell)
    {
        var row = UITK.E("tsp-row");
        row.Add(UITK.L("", key));
        cell = UITK.E("tsp-cell");
        var val = UITK.L("tsp-v komik", "");
        cell.Add(val);
        row.Add(cell);
        uiSessBody.Add(row);
        return val;
    }

    private void RefreshSessionPanelUITK()
    {
        if (uiSessPanel == null) return;          // panel not built yet
        var ci = BradaRio.NumberCulture();
        long net = P.SessionNet;
        string netStr = (net > 0 ? "+" : net < 0 ? "-" : "") + BradaRio.GetCleanNumber(System.Math.Abs(net));
        uiSpSpins.text   = BradaRio.GetCleanNumber(P.SessionSpins);
        uiSpFree.text    = T._("of which {0} free", BradaRio.GetCleanNumber(P.SessionFreeSpins));
        uiSpFree.style.display = P.SessionFreeSpins > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        uiSpBets.text    = BradaRio.GetCleanNumber(P.SessionSpent);
        uiSpWon.text     = BradaRio.GetCleanNumber(P.SessionWon);
        uiSpNet.text     = netStr;
        SetSessTrend(uiSpNet, net);
        double ret = P.SessionReturn;
        uiSpReturn.text  = ret < 0 ? "-" : ret.ToString("0.0", ci) + " %";
        uiSpBest.text    = BradaRio.GetCleanNumber(P.SessionBestWin);
        uiSpBestX.text   = P.SessionBestMultiple > 0 ? "×" + BradaRio.GetCleanNumber(P.SessionBestMultiple) : "";
        uiSpBonuses.text = BradaRio.GetCleanNumber(P.SessionBonuses);
        uiSpBig.text     = BradaRio.GetCleanNumber(P.SessionBigWins);
        uiSpClintz.text  = BradaRio.GetCleanNumber(uitkShownClintz);
        uiSessNetHead.text = netStr;
        SetSessTrend(uiSessNetHead, net);
    }
    private static void SetSessTrend(VisualElement ve, long net)
    {
        ve.EnableInClassList("tsp-up", net > 0);
        ve.EnableInClassList("tsp-down", net < 0);
    }

    private void ApplySessFoldUITK()
    {
        uiSessPanel.EnableInClassList("tsp--folded", sessFolded);
        uiSessBody.style.display  = sessFolded ? DisplayStyle.None : DisplayStyle.Flex;
        uiSessNetHead.style.display = sessFolded ? DisplayStyle.Flex : DisplayStyle.None;
        uiSessTitle.text = sessFolded ? T._("Session") : T._("This session");
        uiSessFoldIc.text = sessFolded ? "\uF078"
                                       : "\uF077";
    }

    /// <summary>The region the panel's top-left corner may sit in, in sheet
    /// coordinates: inside the session bounds, below the top guard and above
    /// the visible bottom, with a margin. False while nothing is laid out yet.</summary>
    private bool SessRoom(out Rect room)
    {
        room = default;
        if (uiSessPanel == null || uiSheet == null || uiSheet.panel == null) return false;
        var rect = uiSheet.worldBound;
        var bounds = uiSessBounds != null && uiSessBounds.panel != null
            ? uiSessBounds.worldBound
            : rect;
        float bottom = Mathf.Min(bounds.yMax, uiSheet.panel.visualTree.worldBound.yMax);
        float top = bounds.yMin;
        if (uiSessTopGuard != null && uiSessTopGuard.panel != null)
            top = Mathf.Max(top, uiSessTopGuard.worldBound.yMax);

        float w = uiSessPanel.resolvedStyle.width, h = uiSessPanel.resolvedStyle.height;
        if (float.IsNaN(w) || float.IsNaN(h) || rect.width <= 1f) return false;

        float pad = 8f;
        float roomMinX = bounds.xMin - rect.xMin + pad;
        float floorY  = top - rect.yMin + pad;
        float roomMaxX = bounds.xMax - rect.xMin - pad - w;
        float roomMaxY = bottom - rect.yMin - pad - h;
        room = Rect.MinMaxRect(roomMinX, floorY,
                               Mathf.Max(roomMinX, roomMaxX),
                               Mathf.Max(floorY, roomMaxY));
        return true;
    }

    /// <summary>The lowest the panel may sit at a given column: above the floor
    /// band where the panel overlaps it horizontally, else the room's bottom.</summary>
    private float SessMaxTop(Rect room, float left)
    {
        float limit = room.yMax;
        if (uiSessFloor != null && uiSessFloor.panel != null)
        {
            var rect = uiSheet.worldBound;
            var band = uiSessFloor.worldBound;
            if (band.width > 1f)
            {
                float panelW = uiSessPanel.resolvedStyle.width;
                bool spans = left < band.xMax - rect.xMin
                          && left + panelW > band.xMin - rect.xMin;
                if (spans)
                    limit = Mathf.Clamp(band.yMin - rect.yMin - 8f
                                        - uiSessPanel.resolvedStyle.height,
                                        room.yMin, room.yMax);
            }
        }
        return limit;
    }

    /// <summary>Place the panel from its fraction of the room. Until the user
    /// has moved it, it is folded if it covers the area it should keep clear of.</summary>
    private void PlaceSessionPanelUITK()
    {
        if (!SessRoom(out var r)) return;
        float left = Mathf.Lerp(r.xMin, r.xMax, sessFrac.x);
        float top  = Mathf.Lerp(r.yMin, SessMaxTop(r, left), sessFrac.y);
        uiSessPanel.style.left = left;
        uiSessPanel.style.top  = top;
        if (!sessSaved && !sessFolded && CoversSessAvoid(left, top))
        {
            sessFolded = true;
            ApplySessFoldUITK();
        }
    }

    /// <summary>Does the panel's box overlap the area it should keep clear of?</summary>
    private bool CoversSessAvoid(float left, float top)
    {
        if (uiSessAvoid == null || uiSessAvoid.panel == null) return false;
        var rect = uiSheet.worldBound;
        var world = uiSessAvoid.worldBound;
        var mine = new Rect(rect.xMin + left, rect.yMin + top,
                            uiSessPanel.resolvedStyle.width, uiSessPanel.resolvedStyle.height);
        return world.width > 1f && mine.Overlaps(world);
    }

    /// <summary>Lock in where the user put it: clamp to the allowed room and write
    /// it back as a fraction, so a resize can never strand it off-screen.</summary>
    private void MoveSessionPanelTo(Vector2 pos)
    {
        if (!SessRoom(out var r)) return;
        pos.x = Mathf.Clamp(pos.x, r.xMin, r.xMax);
        float maxY = SessMaxTop(r, pos.x);
        pos.y = Mathf.Clamp(pos.y, r.yMin, maxY);
        sessFrac = new Vector2(
            r.width  > 0.5f ? (pos.x - r.xMin) / r.width : 0f,
            maxY - r.yMin > 0.5f ? (pos.y - r.yMin) / (maxY - r.yMin) : 0f);
        uiSessPanel.style.left = pos.x;
        uiSessPanel.style.top  = pos.y;
    }

    private void OnSessPointerDown(PointerDownEvent e)
    {
        if (e.button != 0) return;
        sessPressAt = e.position;
        sessPressPos = new Vector2(uiSessPanel.resolvedStyle.left, uiSessPanel.resolvedStyle.top);
        sessMoved = false;
        uiSessHead.CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    private void OnSessPointerMove(PointerMoveEvent e)
    {
        if (!uiSessHead.HasPointerCapture(e.pointerId)) return;
        Vector2 delta = (Vector2)e.position - sessPressAt;
        if (!sessMoved && delta.magnitude < 6f) return;   // dead zone: a still press is a fold-toggle
        if (!sessMoved) uiSessPanel.AddToClassList("drag-active");
        sessMoved = true;
        MoveSessionPanelTo(sessPressPos + delta);
        e.StopPropagation();
    }

    private void OnSessPointerUp(PointerUpEvent e)
    {
        if (!uiSessHead.HasPointerCapture(e.pointerId)) return;
        uiSessHead.ReleasePointer(e.pointerId);
        if (!sessMoved)
        {
            // A still press on the head toggles the fold.
            sessFolded = !sessFolded;
            ApplySessFoldUITK();
            SlotMachinePopupView.SlotSvc.Sound?.PlaySFX("pin_toggle", 1f);
        }
        EndSessDrag();
        e.StopPropagation();
    }

    private void EndSessDrag()
    {
        uiSessPanel.RemoveFromClassList("drag-active");
        sessSaved = true;
        SlotMachinePopupView.SlotSvc.SaveSessionPanel(sessFrac, sessFolded);
    }

    // ---------------------------------------------------------------
    // UITK screen smoke · per-mode palette
    // ---------------------------------------------------------------
    private void BuildSmokeUITK()
    {
        var host = uiFrameImg?.parent;
        if (host == null) return;
        if (smokeMat == null)
        {
            var sh = Resources.Load<Shader>("VFX/TempleSmoke");
            if (sh == null || !sh.isSupported) return;     // art plate stays static
            smokeMat = new Material(sh) { hideFlags = HideFlags.DontSave };
        }
        uiSmoke = NewUI.UITK.E("slot-smoke");
        uiSmoke.pickingMode = PickingMode.Ignore;
        host.Insert(host.IndexOf(uiFrameImg) + 1, uiSmoke);   // just above the frame image
        SetSmokePaletteUITK(uitkBonusMode);
        uiSmoke.RegisterCallback<GeometryChangedEvent>(_ => RenderSmokeUITK());
        uiSmoke.RegisterCallback<AttachToPanelEvent>(_ => StartSmokeUITK());
        uiSmoke.RegisterCallback<DetachFromPanelEvent>(_ => StopSmokeUITK());
    }

    /// <summary>Place the smoke band so that it ends at the visible bottom,
    /// bandShare of the art's height tall.</summary>
    private void LayoutSmokeUITK(float bandShare, float artH, float visibleBottom)
    {
        if (uiSmoke == null) return;
        float h = bandShare * artH;
        uiSmoke.style.top = visibleBottom - h;
        uiSmoke.style.height = h;
    }

    private void SetSmokePaletteUITK(bool fury)
    {
        if (smokeMat == null) return;
        smokeMat.SetColor(SmokeShadeId, fury ? FuryCore : ClassicCore);
        smokeMat.SetColor(SmokeBodyId,  fury ? FuryMid  : Color.Lerp(ClassicMid, ClassicTip, SMOKE_OPACITY));
        smokeMat.SetColor(SmokeGlowId,  fury ? FuryTip  : ClassicTip);
        smokeMat.SetFloat(SmokeSpeedId,   fury ? SMOKE_SPEED_FURY : 1f);
        smokeMat.SetFloat(SmokeOpacityId, fury ? SMOKE_OPACITY_FURY : SMOKE_OPACITY);
        RenderSmokeUITK();
    }

    private void StartSmokeUITK()
    {
        smokeTick?.Pause();
        smokeTick = null;
        if (uiSmoke == null || smokeMat == null) return;
        if (!fxReduced)
            smokeTick = uiSmoke.schedule.Execute(RenderSmokeUITK).Every(33);
        RenderSmokeUITK();             // reduced motion gets one still frame
    }

    private void RenderSmokeUITK()
    {
        if (uiSmoke == null || smokeMat == null || uiSmoke.panel == null) return;
        float vw = uiSmoke.resolvedStyle.width, vh = uiSmoke.resolvedStyle.height;
        if (vw <= 1f || vh <= 1f) return;
        float vt = uiSmoke.panel.visualTree.worldBound.width;
        float ppu = vt > 1f ? Screen.width / vt : 1f;
        int pw = Mathf.Clamp(Mathf.RoundToInt(vw * ppu * SMOKE_PIXEL_SHARE), 16, SMOKE_MAX_PX);
        int ph = Mathf.Clamp(Mathf.RoundToInt(vh * ppu * SMOKE_PIXEL_SHARE), 8, SMOKE_MAX_PX);
        if (smokeRT == null || smokeRT.width != pw || smokeRT.height != ph)
        {
            if (smokeRT != null) { smokeRT.Release(); Object.Destroy(smokeRT); }
            smokeRT = new RenderTexture(pw, ph, 0, RenderTextureFormat.ARGB32) { name = "TempleSmoke" };
            smokeRT.Create();
            uiSmoke.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(smokeRT));
        }
        smokeMat.SetFloat(SmokeAspectId, vw / vh);     // shader works in panel units
        Graphics.Blit(Texture2D.blackTexture, smokeRT, smokeMat);
        uiSmoke.MarkDirtyRepaint();
    }

    private void StopSmokeUITK()
    {
        smokeTick?.Pause();
        smokeTick = null;
        if (smokeRT != null) { smokeRT.Release(); Object.Destroy(smokeRT); smokeRT = null; }
        if (uiSmoke != null) uiSmoke.style.backgroundImage = StyleKeyword.None;
    }

    // ---------------------------------------------------------------
    // Lifecycle · back handling
    // ---------------------------------------------------------------
    private void OnEnable()
    {
        Composition.RegisterBack();
    }

    private void OnDisable()
    {
        Composition.UnregisterBack();
    }

    /// <summary>Whether the reels are spinning.</summary>
    private bool uitkSpinning
    {
        get { return P.Spinning; }
    }

    /// <summary>Whether the round is in bonus mode.</summary>
    private bool uitkBonusMode
    {
        get { return P.BonusMode; }
    }

    /// <summary>The stake of the current spin.</summary>
    private long uitkSpinBet
    {
        get { return P.SpinBet; }
    }
}
