using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR;
using UR.Game;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        // --- Pillzbox skin layout -------------------------------------------
        private void LayoutPillzboxSkin()
        {
            if (pbPanel == null) return;

            // Frame art follows the equipped clan Pillzbox (openings are
            // measured per clan PNG); no clan selected falls back to default.
            string frameKey = string.IsNullOrEmpty(pbClanCodename) ? PbFrameFallback : pbClanCodename;
            // A clan with no measured opening uses the fallback art.
            if (!PbFrameOpenings.ContainsKey(frameKey)) frameKey = PbFrameFallback;

            if (pbSimple)
            {
                // Clearing the applied key forces the frame to reload when simple mode is left.
                pbSkinApplied = null;
                pbFrame.style.display = DisplayStyle.None;
            }
            else if (pbSkinApplied != frameKey)
            {
                pbSkinApplied = frameKey;
                Sprite frame = Resources.Load<Sprite>("HUD/Pillzbox/pb-frame-" + frameKey);
                pbFrame.style.backgroundImage = frame != null
                    ? new StyleBackground(frame)
                    : default(StyleBackground);
                pbFrame.style.display = frame != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            float w = pbPanel.resolvedStyle.width;
            // The frame art is already set by this point. A later call with a resolved width
            // finishes the layout.
            if (float.IsNaN(w) || w <= 1f) return; // layout not ready yet

            // Per-clan screen opening (frame UV ratios) from our own asset
            // generation; absent key = no window (plain frame).
            Vector4 scr = Vector4.zero;
            if (pbFrame.style.display == DisplayStyle.None ||
                !PbFrameOpenings.TryGetValue(frameKey, out scr))
            {
                // No window -> plain panel skin.
                float hP = w / PbBaseAspect;
                pbPanel.style.height = hP;
                float baseWP0 = w / 0.8952317f, baseHP0 = hP / 0.81912875f;
                pbBase.style.left = -baseWP0 * PbArtL;
                pbBase.style.top = -baseHP0 * PbArtT;
                pbBase.style.width = baseWP0;
                pbBase.style.height = baseHP0;
                ScalePillzbox(baseWP0, baseHP0);
                pbRoundLbl.style.left = w * 0.36f;
                pbRoundLbl.style.width = w * 0.28f;
                pbRoundLbl.style.top = -w * PbFxPadSide;
                pbRoundLbl.style.height = w * PbFxPadSide;
                return;
            }

            // The panel takes the frame sprite's own aspect at the panel's
            // width, so nothing crops. The frame spans the whole panel, so
            // UV == panel fractions.
            Sprite fs = pbFrame.style.backgroundImage.value.sprite;
            // 1025 is used as the frame height when the sprite is missing or has no height.
            float fh = (fs != null && fs.rect.height > 0f) ? fs.rect.height : 1025f;
            // The panel height keeps the frame sprite's aspect at the current width.
            float hF = w * fh / PbFrameW;
            pbPanel.style.height = hF;

            // Window -> user panel px -> nominal base px -> art px, so the
            // symbol centres on the opening at any card size.
            float padP = w * 0.04f;
            // The opening is grown by 4% of the width on every side. At w 400 that is 16 units on
            // each edge.
            float ux0 = w * scr.x - padP;
            float uy0 = hF * scr.y - padP;
            float uw = w * scr.z + padP - ux0;
            float uh = hF * scr.w + padP - uy0;
            float baseWP = uw / 0.8952317f, baseHP = uh / 0.81912875f;
            pbBase.style.left = ux0 - baseWP * PbArtL;
            pbBase.style.top = uy0 - baseHP * PbArtT;
            pbBase.style.width = baseWP;
            pbBase.style.height = baseHP;

            // Plate position fractions (s in frame UV == panel) from the
            // generation; fallback band if a clan has no entry.
            if (!PbFrameScreens.TryGetValue(frameKey, out Vector2 scrV))
                scrV = new Vector2(0.108f, 0.075f);
            float plateH = hF * scrV.y;
            pbRoundLbl.style.left = w * 0.36f;
            pbRoundLbl.style.width = w * 0.28f;
            // The round plate is vertically centred on scrV.x of the panel height.
            pbRoundLbl.style.top = hF * scrV.x - plateH * 0.5f;
            pbRoundLbl.style.height = plateH;

            ScalePillzbox(baseWP, baseHP);
        }

        // First-fight tutorial lock: a tap on a greyed/hidden pillzbox shows the
        // reaction line instead of the real controls. Returns false normally.
        private bool PillzLockedTap()
        {
            if (!FightGame.FirstTutorial) return false;
            ShowCoachDialog(T._("You don't have the magic pillz yet... that comes in the next fight!"), 3.5f, null);
            return true;
        }

        // --- Pillzbox (UITK) --- (body/HUD do not dim while it's open)
        public void ShowPillzbox(PillzBoxUI box, string cardName, string clanName, string clanCodename)
        {
            if (!built) return;
            boundBox = box;
            // Skinless setups frame with the defaults skin, like icons/tints do.
            pbClanCodename = string.IsNullOrEmpty(clanCodename) ? null : clanCodename.ToLowerInvariant();
            RefreshPillzboxTimer();
            RefreshPillzboxRound();
            // With the previous count at int.MaxValue, no well counts as newly engaged on this
            // first refresh, so none bounce.
            pbPrevEngaged = int.MaxValue; // suppress pop-in on first show
            pbSimple = FightGame.PillzboxSimple;
            // StyleKeyword.Null clears the inline display, so the stylesheet decides visibility
            // again.
            pbRoundLbl.style.display = pbSimple ? (StyleEnum<DisplayStyle>)DisplayStyle.None : StyleKeyword.Null;
            pbWish = FightGame.PillzboxScale;
            // Only reading sizes are applied here. A grow wish stays pending until
            // KeepClearOfZoomedCard clamps it to the room around the card.
            if (pbWish <= 1f) pbScale = pbWish; // grow clamps happen in KeepClearOfZoomedCard
            pbPanel.EnableInClassList("chud-pb--locked", FightGame.FirstTutorial);
            pbScrim.style.display = DisplayStyle.Flex;
            PopOpen(pbPanel, () => pbScale);
            // Layout runs after PopOpen so the skin is measured at the open scale.
            LayoutPillzboxSkin(); // now that it's open at full scale
            // The pillzbox is the second thing that opens over the card: drop
            // the legacy scrim's raycast so the zoom strip cards under it stay
            // swipeable.
            SetLegacyZoomScrimRaycast(false);
            ShowCardVeil(true); // card line: card front above, everything else dimmed
        }

        // Dims everything on screen except the zoomed card: a dark quad sits
        // just under the card, and the card's sorting group is lifted above
        // it. One sorting-order lift at a time: the previous order is restored
        // first so the card is never stranded.
        private void ShowCardVeil(bool show)
        {
            // Any earlier lift is undone first. A second show therefore restores the old card's
            // order before lifting the new one.
            if (veiledCardGroup != null)
            {
                veiledCardGroup.sortingOrder = veiledCardPrevOrder;
                veiledCardGroup = null;
            }
            if (!show)
            {
                if (cardVeil != null) cardVeil.SetActive(false);
                return;
            }
            CardInBattleZoomedUI card = FightGame.Zoom;
            if (card == null) return;
            if (cardVeil == null)
            {
                cardVeil = GameObject.CreatePrimitive(PrimitiveType.Quad);
                cardVeil.name = "PillzCardVeil";
                Destroy(cardVeil.GetComponent<Collider>()); // veil stays out of raycasts
                var mr = cardVeil.GetComponent<MeshRenderer>();
                mr.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(0f, 0f, 0f, CARD_VEIL_ALPHA) };
                mr.sortingOrder = 12;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                cardVeil.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // face up
                // Large enough to cover the view at any camera height; parked
                // under the card.
                cardVeil.transform.localScale = new Vector3(500f, 500f, 1f);
            }
            // The veil is parked 0.25 units below the card's zoom target, so it stays beneath the
            // card in depth too.
            cardVeil.transform.position = card.ZoomTargetWorld - Vector3.up * 0.25f;
            cardVeil.SetActive(true);
            CardPrefab zoomed = card.ZoomedCard;
            veiledCardGroup = zoomed != null ? zoomed.GetComponent<SortingGroup>() : null;
            if (veiledCardGroup != null)
            {
                veiledCardPrevOrder = veiledCardGroup.sortingOrder;
                // 13 is one above the veil's sorting order of 12, so the card draws over the
                // dimming.
                veiledCardGroup.sortingOrder = 13;
            }
        }
        private void RefreshPillzboxRound()
        {
            if (pbRoundLbl == null) return;
            pbRoundLbl.text = T._("Round").ToUpper() + " " + pbRound + "/" + pbMaxRound;
        }
        // Resize handle: the pillzbox grows from its centre, locked to the
        // clan art's own square aspect so the circle stays round; snapped on
        // release and remembered. The handle itself is the only input sink:
        // straight-line pointer capture, no scrim, no legacy raycast.
        private void OnPbResizeDown(PointerDownEvent e)
        {
            pbResizePointer = e.pointerId;
            pbResize.CapturePointer(e.pointerId);
            pbResizeCenter = pbPanel.worldBound.center;
            pbResizeStartScale = pbScale;
            // The start distance is at least 20 units. A grab right at the centre would otherwise
            // make tiny moves change the scale wildly or divide by zero.
            pbResizeStartDist = Mathf.Max(20f, Vector2.Distance(pbResizeCenter, e.position));
            pbResize.AddToClassList("on");
            e.StopPropagation();
        }

        private void OnPbResizeMove(PointerMoveEvent e)
        {
            if (e.pointerId != pbResizePointer) return;
            float dist = Vector2.Distance(pbResizeCenter, e.position);
            // KeepClearOfZoomedCard clamps the live scale to the room around
            // the card; the wish keeps the finger.
            pbWish = Mathf.Clamp(pbResizeStartScale * dist / pbResizeStartDist,
                0.8f, 1.6f);
            KeepClearOfZoomedCard();
            e.StopPropagation();
        }

        private void OnPbResizeUp(PointerUpEvent e)
        {
            if (e.pointerId != pbResizePointer) return;
            if (pbResize.HasPointerCapture(e.pointerId)) pbResize.ReleasePointer(e.pointerId);
            EndPbResize();
            e.StopPropagation();
        }

        private void EndPbResize()
        {
            // A second end call, or an end with no active drag, does nothing and does not write
            // the scale again.
            if (pbResizePointer < 0) return;
            pbResizePointer = -1;
            pbResize.RemoveFromClassList("on");
            FightGame.PillzboxScale = pbScale;
            pbWish = FightGame.PillzboxScale; // snap the button to the step
        }

        // --- Pillzbox horizontal placement: clamp its width to the safe band
        // and, only if needed, shift it left/right so it clears the enlarged
        // card. Right placement is preferred.
        private void KeepClearOfZoomedCard()
        {
            // Nothing is placed while the panel is hidden or not attached to a panel.
            if (pbPanel == null || root?.panel == null || pbPanel.style.display == DisplayStyle.None) return;
            // At or below 1 the panel just uses the wish, and any earlier horizontal shift is
            // dropped.
            if (pbWish <= 1f)
            {
                // Reading size: center it on the card (rides zoom swipes too).
                pbScale = pbWish;
                pbPanel.style.translate = StyleKeyword.Null;
                // Only a fully shown panel gets a direct scale write, because a panel still
                // popping in takes its scale from PopOpen. Scale 1 clears the inline value so the
                // stylesheet applies.
                if (pbPanel.resolvedStyle.opacity > 0.999f)
                    pbPanel.style.scale = Mathf.Approximately(pbScale, 1f)
                        ? new StyleScale(StyleKeyword.Null)
                        : new StyleScale(new Scale(new Vector3(pbScale, pbScale, 1f)));
                return;
            }
            float pw = pbPanel.layout.width; // unscaled width (layout ignores the transform)
            if (float.IsNaN(pw) || pw <= 1f) return;
            float refScreenW = Screen.width;
            if (refScreenW <= 0f) return;
            Camera cam = FightGame.FightCamera;
            CardInBattleZoomedUI zoom = FightGame.Zoom;
            if (cam == null || zoom == null) return;
            float halfC = zoom.ZoomedCardHalfWidth; // zoomed card half-width (world)
            if (halfC <= 0f) return;
            // Converts screen pixels to panel units. A 1080-wide panel on a 2160-px screen gives
            // 0.5, so the card edges from WorldToScreenPoint are halved.
            float ppu = root.panel.visualTree.layout.width / refScreenW;
            Vector3 ctr = zoom.ZoomTargetWorld;
            float cardL = cam.WorldToScreenPoint(ctr - Vector3.right * halfC).x * ppu;
            float cardR = cam.WorldToScreenPoint(ctr + Vector3.right * halfC).x * ppu;
            float halfG = root.ClassListContains("chud--mob") ? PILLZBOX_GAP_CARD_WIDTHS_MOB : PILLZBOX_GAP_CARD_WIDTHS_LAND;
            // The gap to the right of the card is a fraction of the card's on-screen width. A
            // 300-unit card with halfG 0.1 starts the panel 30 units past the card's right edge.
            float desiredLeft = cardR + (cardR - cardL) * halfG;
            float sm, ss;
            UITK.GetSafeAreaSides(root, out sm, out ss);
            float rootW = root.panel.visualTree.layout.width;
            float rootH = root.panel.visualTree.layout.height;
            // This is the scale at which the unscaled width fills the safe width less 16 units.
            float maxW = (rootW - sm - ss - 16f) / pw;
            // Biggest size that fits between the HUD bands around the card's
            // own screen centre, minus a small margin. Hidden bands are
            // ignored.
            float bandTop = 0f, bandBottom = rootH;
            // Only visible bands narrow the room. Several top bands take the lowest bottom edge,
            // and several bottom bands take the highest top edge.
            root.Query<VisualElement>(null, "chud-band").ForEach(b =>
            {
                if (b.resolvedStyle.display == DisplayStyle.None) return;
                if (b.ClassListContains("top")) bandTop = Mathf.Max(bandTop, b.layout.yMax);
                else if (b.ClassListContains("bottom")) bandBottom = Mathf.Min(bandBottom, b.layout.yMin);
            });
            float cardY = rootH * 0.5f; // zoomed cards and this overlay are both centre-anchored
            // This is the smaller of the two distances from the centre line to a band, less an
            // 8-unit margin. For example, with rootH 1000, top band ending at 120 and bottom band
            // starting at 900, the band is min(380, 400) - 8 = 372.
            float band = Mathf.Min(cardY - bandTop, bandBottom - cardY) - 8f;
            float ph = pbPanel.layout.height; // unscaled: compare with the same scale applied
            // If the height is not resolved yet, the wish itself is used, so height puts no limit
            // on the scale this pass.
            float maxH = (float.IsNaN(ph) || ph <= 1f) ? pbWish : 2f * band / ph;
            // The grow branch never drops below 1. With a wish of 1.5, room of 1.3 across and 1.2
            // between the bands, the scale is 1.2. If the bands only allow 0.9, it still stays at
            // 1, because shrinking below reading size belongs to the other branch.
            pbScale = Mathf.Max(1f, Mathf.Min(new[] { pbWish, maxW, maxH }));
            // Stays centre-anchored at any scale; a not-yet-shown one gets its
            // scale from PopOpen instead (a live scale write would animate it).
            if (pbPanel.resolvedStyle.opacity > 0.999f)
                pbPanel.style.scale = new StyleScale(new Scale(new Vector3(pbScale, pbScale, 1f)));
            // Scaling keeps the centre; re-place the left edge at the new size,
            // clamped inside the safe area.
            float shift = (pbScale - 1f) * pw * 0.5f;
            float wScaled = pw * pbScale;
            float rightMaxS = rootW - ss - 8f - wScaled;
            float leftMinS = sm + 8f;
            // The upper bound is raised to at least leftMinS, so the clamp range stays valid when
            // the scaled panel is wider than the safe band. In that case the left edge is pinned
            // to the left safe margin. Subtracting layout.xMin turns the wanted edge into a
            // translate from where layout put the panel.
            float targetX = Mathf.Clamp(desiredLeft, leftMinS, Mathf.Max(leftMinS, rightMaxS)) + shift - pbPanel.layout.xMin;
            // Dead zone so layout echoes don't ping-pong the panel.
            Vector3 tr = pbPanel.resolvedStyle.translate;
            if (Mathf.Abs(targetX - tr.x) > 0.5f)
                pbPanel.style.translate = new StyleTranslate(new Translate(
                    new Length(targetX, LengthUnit.Pixel), new Length(-50f, LengthUnit.Percent)));
        }

        public void HidePillzbox(bool keepPreview = false)
        {
            if (!keepPreview) ClearPillzPreview();
            if (!built || pbPanel == null) return;
            pbScrim.style.display = DisplayStyle.None;
            SetLegacyZoomScrimRaycast(true);
            // The arena lights are turned back on only if this box dimmed them. A kept preview
            // leaves them dimmed.
            if (pbDimmedArena && !keepPreview) FightGame.ArenaLightsOn();
            pbDimmedArena = false;
            ShowCardVeil(false);
            ResetPillzboxFury();
            boundBox = null;
            // The panel is hidden only when the close animation finishes, and it closes from the
            // current scale.
            PopClose(pbPanel, () => pbPanel.style.display = DisplayStyle.None, () => pbScale);
        }

        // Turns the legacy zoom scrim's full-screen button graphics off (and
        // back on), so the zoom strip stays swipeable under the pillzbox.
        private void SetLegacyZoomScrimRaycast(bool enable)
        {
            if (!enable)
            {
                SetLegacyZoomScrimRaycast(true); // restore any earlier switch-off before recording anew
                CardInBattleZoomedUI zoom = FightGame.Zoom;
                if (zoom == null) return;
                foreach (UnityEngine.UI.Button b in zoom.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                {
                    RectTransform rt = b.transform as RectTransform;
                    // Only buttons stretched across their whole parent count as the full-screen
                    // scrim. Other buttons in the zoom keep their raycasts.
                    if (rt == null || rt.anchorMin != Vector2.zero || rt.anchorMax != Vector2.one) continue;
                    Graphic g = b.targetGraphic;
                    if (g != null && g.raycastTarget)
                    {
                        g.raycastTarget = false;
                        // Only graphics switched off here are recorded, so re-enabling never turns
                        // on a raycast that was already off.
                        zoomScrimGraphics.Add(g);
                    }
                }
            }
            else
            {
                foreach (Graphic g in zoomScrimGraphics)
                    if (g != null) g.raycastTarget = true;
                zoomScrimGraphics.Clear();
            }
        }

        // Run a WithZoom that is already in progress (a close that lost its first
        // CloseZoom call by a frame) with the click-away guard bypassed, so it
        // actually unregisters and refocuses instead of being swallowed again.
        private void WithZoomCloseBypass(Action a)
        {
            bypassZoomCloseGuard = true;
            // The finally block clears the flag even if the action throws, so the guard is never
            // left bypassed.
            try { a?.Invoke(); }
            finally { bypassZoomCloseGuard = false; }
        }

        // True when an infobox/pillzbox modal panel is on screen. Used to keep
        // Unity GO "info" tooltips from rendering on top of them.
        public static bool IsModalOpen()
        {
            CombatHUDUITKView v = Instance;
            return Enabled && v != null && v.InfoOrPillzboxOpen;
        }

        public bool InfoOrPillzboxOpen =>
            built && ((pbPanel != null && pbPanel.style.display != DisplayStyle.None)
                     || (infoPanel != null && infoPanel.style.display != DisplayStyle.None));

        // A tap that lands on an open pillzbox, so the legacy zoom's
        // click-away path must not close the zoom.
        // Always false when the hud isn't in charge.
        public static bool ShouldBlockLegacyZoomClose()
        {
            CombatHUDUITKView v = Instance;
            return Enabled && v != null && v.BlocksLegacyZoomClose;
        }

        public bool BlocksLegacyZoomClose
        {
            get
            {
                if (!built) return false;
                // The hud's own close (HideInfobox/HidePillzbox) is asking too.
                if (bypassZoomCloseGuard) return false;
                // Only an OPEN pillzbox can swallow a close.
                if (pbPanel == null || pbPanel.style.display == DisplayStyle.None) return false;
                // Only a click being released this frame counts.
                if (!Input.GetMouseButtonUp(0)) return false;
                // Blocked only if the click landed on the panel itself; any other
                // click passes through.
                IPanel panel = pbPanel.panel;
                if (panel == null) return false;
                Vector2 m = Input.mousePosition;
                // Input's origin is at the bottom left and the panel's is at the top left, so y is
                // flipped before converting.
                Vector2 panelPt = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(m.x, Screen.height - m.y));
                // The hit test uses the unscaled world bounds of the panel itself, not the scrim.
                return pbPanel.worldBound.Contains(panelPt);
            }
        }

        // Sim-token pops reach the hud through IFightHud's role-named
        // pillzbox façade (the panel is UITK and built unconditionally).
        public void RefreshPillzbox(int basePillz, int engaged, int available, int attack, int damage, bool fury, bool furyOn, bool furyAvailable, bool overdose, bool overdoseOn, bool canAdd, bool canRemove, int furyCost = 3)
        {
            if (!built || pbPanel == null || pbPanel.style.display == DisplayStyle.None) return;
            // (Re)build the row of pillz wells when the count changes.
            if (pbNotchList.Count != basePillz)
            {
                pbNotches.Clear();
                pbNotchList.Clear();
                for (int s = 0; s < basePillz; s++)
                {
                    // This is a per-iteration copy, so each well's click reports its own slot
                    // rather than the final loop value.
                    int slot = s;
                    VisualElement notch = UITK.E("chud-pbs-notch");
                    // Pill well plus a fury underlay: "on" fills the pill,
                    // "fury" marks the fury slots that light up with it.
                    VisualElement pill = UITK.E("chud-pbs-pill");
                    if (PillzFullIcon != null) pill.style.backgroundImage = new StyleBackground(PillzFullIcon);
                    notch.Add(pill);
                    VisualElement fnotch = UITK.E("chud-pbs-notch-fury");
                    if (FuryIcon != null) fnotch.style.backgroundImage = new StyleBackground(FuryIcon);
                    notch.Add(fnotch);
                    // Toggling a well asks the box.
                    // Tutorial lock: the tap shows the reaction line instead.
                    UITK.OnClick(notch, () =>
                    {
                        if (!PillzLockedTap()) boundBox?.OnSlot(slot);
                    });
                    pbNotches.Add(notch);
                    pbNotchList.Add(notch);
                }
            }
            // The last furyCost wells are the fury slots. With 6 pillz and cost 3, slots 3 to 5
            // are fury slots. If basePillz is below the cost, the value is negative and every slot
            // qualifies.
            int furySlot = basePillz - furyCost;
            int nIdx = 0;
            bool furyNow = overdose ? overdoseOn : furyOn;
            bool furyRose = furyNow && !pbFuryWasOn;
            foreach (VisualElement notch in pbNotchList)
            {
                bool furyFilled = fury && furyOn && nIdx >= furySlot;
                // A well that is filled by fury is not shown as a plain engaged pill, so the two
                // states never overlap.
                bool on = nIdx < engaged && !furyFilled;
                bool popIn = on && nIdx >= pbPrevEngaged; // newly engaged well
                if (notch.childCount >= 2)
                {
                    notch[0].EnableInClassList("on", on);
                    notch[0].EnableInClassList("fury", furyFilled);
                    notch[1].EnableInClassList("on", furyFilled);
                }
                if (popIn || (furyFilled && furyRose)) BounceNotch(notch);
                nIdx++;
            }
            ScaleNotches();
            ApplyPbDebugOutlines();  // fresh notch triangle guides while the toggle is on
            // This is the remaining count. With 6 pillz, 2 engaged and fury on at cost 3, the
            // preview is 1.
            SetPillzPreview(basePillz - engaged - (fury && furyOn ? furyCost : 0));
            pbPrevEngaged = engaged;
            pbPlus?.EnableInClassList("disabled", !canAdd);
            pbMinus?.EnableInClassList("disabled", !canRemove);
            pbAtk.text = attack.ToString();
            pbDmg.text = damage.ToString();
            // Overdose replaces fury as the toggle's state, the same choice as furyNow above.
            bool on2 = overdose ? overdoseOn : furyOn;
            if (on2 && !pbFuryWasOn) ShakeElement(pbFury, 6f, 320); // just activated: rattle like the well does
            pbFuryWasOn = on2;
            SetPillzboxFury(on2, overdose);
            pbFury.EnableInClassList("on", on2);
            pbFury.EnableInClassList("disabled", !furyAvailable);
            if (overdose)
            {
                // Overdose: its own label, no fury cost line.
                pbFurySubA.text = T._("Overdose").ToUpperInvariant();
                pbFurySub.style.display = DisplayStyle.None;
            }
            else
            {
                pbFurySubA.text = T._("+2 damage").ToUpperInvariant();
                pbFuryCost.text = "(" + T._("costs").ToUpperInvariant() + " " + furyCost;
                pbFurySub.style.display = DisplayStyle.Flex;
            }
        }

        // --- Infobox ---
        // A scrim plus a card with title, clan line, close button and a
        // drag-scrollable body of sections.
        private void BuildInfobox()
        {
            infoScrim = UITK.E("chud-pb-scrim");
            infoScrim.style.display = DisplayStyle.None;
            UITK.OnClick(infoScrim, FightGame.CloseZoom);
            root.Add(infoScrim);
            infoPanel = UITK.E("chud-info");
            // These stop pointer and click events inside the card from reaching the scrim, whose
            // click closes the zoom.
            infoPanel.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            infoPanel.RegisterCallback<PointerUpEvent>(e => e.StopPropagation());
            infoPanel.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            // Header: title (+ clan, hideable) and the mode's close button.
            VisualElement ihd = UITK.E("chud-pb-hd");
            VisualElement itit = UITK.E(null);
            infoTitle = UITK.L("chud-pb-title", "");
            infoClan = UITK.L("chud-pb-clan", "");
            itit.Add(infoTitle);
            itit.Add(infoClan);
            ihd.Add(itit);
            ihd.Add(UITK.Btn("chud-xbtn", "\uf00d", FightGame.CloseZoom));
            infoPanel.Add(ihd);
            // Body: a section per filled-in block. Drag scrolls, with both
            // scrollbars hidden.
            ScrollView iscroll = new ScrollView(ScrollViewMode.Vertical);
            iscroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            iscroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            iscroll.style.flexGrow = 1;
            iscroll.style.flexShrink = 1;
            iscroll.style.minHeight = 0;
            UITK.EnableDragScroll(iscroll);
            infoBody = UITK.E("chud-info-body");
            iscroll.Add(infoBody);
            infoPanel.Add(iscroll);
            infoPanel.style.display = DisplayStyle.None;
            root.Add(infoPanel);
        }

        public void ShowInfobox(string name, string clan, string ability, string bonus, string bio, bool hideClan = false)
        {
            if (!built || infoPanel == null) return;
            infoTitle.text = name;
            infoClan.text = hideClan ? "" : clan;
            infoBody.Clear();
            AddInfoBlock(T._("Ability"), ability);
            AddInfoBlock(T._("Bonus"), bonus);
            AddInfoBlock(T._("Biography"), bio);
            infoScrim.style.display = DisplayStyle.Flex;
            PopOpen(infoPanel, null);
            // Same click-away plumbing as the pillzbox above.
            SetLegacyZoomScrimRaycast(false);
        }

        private void AddInfoBlock(string title, string text)
        {
            // Empty sections are skipped, so the body shows only the blocks that have text.
            if (string.IsNullOrEmpty(text)) return;
            VisualElement block = UITK.E("chud-info-block");
            block.Add(UITK.L("chud-info-ttl", title));
            block.Add(UITK.RichText("chud-info-txt", text, TEXT_GRAD_BANDS));
            infoBody.Add(block);
        }

    }
}
