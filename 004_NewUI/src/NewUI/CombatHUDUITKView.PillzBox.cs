/*
 * Builds and animates the fight HUD's zoomed pill-stake panel. The panel has a scrim, a layered
 * base with a name plate, info and close buttons, minus, plus, min and max buttons, a notch row, a
 * fury button, attack and damage readouts, a confirm button and a resize handle. Taps reach the
 * bound box object only when PillzLockedTap returns false, and the close actions run through
 * WithZoomCloseBypass. Shared helpers add press feedback and bounce, shake and pop animations.
 * ScaleNotches sizes the notch slots from pbBarH, and PbDebug collects elements so that
 * ApplyPbDebugOutlines can draw or clear magenta borders on them.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

// CombatHUD — Pillzbox zoom + Pillzbox fury selector.
namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Sizes every notch slot and its two children from the measured bar height. It returns
        /// early while pbBarH is zero or negative, so a call made before the bar has been measured
        /// changes nothing.
        /// </summary>
        private void ScaleNotches()
        {
            if (pbBarH <= 0f) { return; }
            // Example: with pbBarH at 100 the capsule height h is 79.
            float h = pbBarH * 0.79f;            // cápsula = 79% do frame (atlas: 292/368)
            int n = pbNotchList.Count;
            if (n > 12)
            { // base menor para mostrar mais pílulas
                // Only when there are more than twelve notches is h multiplied by
                // LIFE_SEQ_MAX_HOLD / n raised to PbFxPixelShare, so the notch count affects the
                // height only in this case.
                h *= Mathf.Pow(LIFE_SEQ_MAX_HOLD / n, PbFxPixelShare);
            }
            // Continuing the example, h = 79 gives a round element about 88 wide and a pill about
            // 58.8 wide, which is 79 × 0.744.
            float w = h * 1.1143f;               // bolinha = 1.1143x a altura da cápsula
            // Exactly twelve notches take the grow branch, like larger counts, but they skip the
            // height reduction above.
            bool wrap = n < 12;
            foreach (var slot in pbNotchList)
            {
                // A slot with fewer than two children is skipped, because the lines below index
                // slot[0] and slot[1] directly.
                if (slot.childCount < 2) { continue; }
                slot.style.flexGrow = wrap ? 0f : 1f;                       // poucas: largura fixa de 1/12; muitas: dividem a linha
                // With fewer than twelve notches each slot takes a fixed basis of about 8.33%, so
                // the row leaves free space. With twelve or more, a zero basis plus a grow of 1
                // splits the row width evenly between the slots.
                slot.style.flexBasis = wrap
                    ? UnityEngine.UIElements.Length.Percent(100f / 12f)
                    : new UnityEngine.UIElements.Length(0f);
                slot[0].style.width = w;
                slot[0].style.height = h;
                slot[1].style.width = h * 0.744f;  // pílula sempre cabe no slot da bolinha
                slot[1].style.height = h;
            }
        }
        /// <summary>
        /// Sets the font size and moves the label up by lift × size, so lift is a fraction of the
        /// font size. For example, size 20 with lift 0.1 raises the label 2 units. A null label is
        /// ignored.
        /// </summary>
        private static void SetType(UnityEngine.UIElements.Label l, float size, float lift)
        {
            if (l == null) { return; }
            l.style.fontSize = size;
            l.style.translate = new UnityEngine.UIElements.Translate(
                new UnityEngine.UIElements.Length(0f),
                new UnityEngine.UIElements.Length(-lift * size));
        }
        /// <summary>
        /// Turns left, top, right and bottom insets into fractions of the frame: horizontal values
        /// are divided by PbFrameW and vertical ones by frameH. The result is packed as x = left, y
        /// = top, z = right and w = bottom. For example, a left inset of half of PbFrameW gives x =
        /// 0.5.
        /// </summary>
        private static UnityEngine.Vector4 Open(float l, float t, float r, float b, float frameH) =>
            // espaço interno do base (pb-base) em frações do frame
            new UnityEngine.Vector4(l / PbFrameW, t / frameH, r / PbFrameW, b / frameH);
        // pop do icone da pilula: anima 'scale' 1 -> 1.5 -> 1 e depois limpa inline.
        private void BounceNotch(UnityEngine.UIElements.VisualElement n)
        {
            // An element that is not attached to a panel is not animated.
            if (n == null || n.panel == null) { return; }
            n.experimental.animation.Start(0f, 1f, 220, (ve, v) =>
            {
                // At v = 0.5, sin(π/2) is 1, so the scale peaks at 1.5. At v = 0 and v = 1 the
                // sine is 0, so the scale is 1.
                float s = 1f + Mathf.Sin(v * Mathf.PI) * 0.5f; // 1 -> 1.5 -> 1
                ve.style.scale = new UnityEngine.UIElements.Scale(new UnityEngine.Vector3(s, s, 1f));
            }).OnCompleted(() =>
            {
                // On completion the inline scale is written back as 1, so the element ends at its
                // normal size.
                if (n != null) { n.style.scale = new UnityEngine.UIElements.Scale(UnityEngine.Vector3.one); }
            });
        }
        // shake compartilhado: sacode o elemento no eixo X por durationMs e para. Zerar 'translate' ao
        // fim limpa o transform inline — o USS e' a autoridade da posição em repouso.
        private void ShakeElement(UnityEngine.UIElements.VisualElement ve, float amplitude = 6f, int durationMs = 320)
        {
            // A null element, or one that is not attached to a panel, is left alone and no
            // animation starts.
            if (ve == null || ve.panel == null) { return; }
            ve.experimental.animation.Start(0f, 1f, durationMs, (e, v) =>
            {
                float decay = 1f - v;
                // Sin(v·8π) makes four full swings over the duration, and decay shrinks them
                // linearly to zero. With the defaults, at v = 0.0625 the offset is 6 × 0.9375 =
                // 5.625.
                float dx = Mathf.Sin(v * Mathf.PI * 8f) * amplitude * decay;
                e.style.translate = new UnityEngine.UIElements.Translate(dx, 0f);
            }).OnCompleted(() =>
            {
                // The offset is reset to zero when the shake ends, so the element comes to rest
                // where the stylesheet places it.
                if (ve != null) { ve.style.translate = new UnityEngine.UIElements.Translate(0f, 0f); }
            });
        }
        // abertura/fechamento de popup: fade + scale 0->1 em 160ms; fade-out 140ms antes de onDone.
        private void PopOpen(UnityEngine.UIElements.VisualElement panel, System.Func<float> size = null)
        {
            if (panel == null) { return; }
            // The panel is made visible at zero opacity and zero scale before the animation
            // starts, so the first frame does not flash at full size.
            panel.style.display = UnityEngine.UIElements.DisplayStyle.Flex;
            panel.style.opacity = 0f;
            panel.style.scale = new UnityEngine.UIElements.Scale(new UnityEngine.Vector3(0f, 0f, 1f));
            panel.experimental.animation.Start(0f, 1f, 160, (e, v) =>
            {
                e.style.opacity = v;
                // size is called on every frame, so the final scale follows whatever it returns.
                // If it returns 0.8, the panel ends at scale 0.8 and opacity 1. Without a size
                // callback it ends at scale 1.
                float s = v * (size != null ? size() : 1f);
                e.style.scale = new UnityEngine.UIElements.Scale(new UnityEngine.Vector3(s, s, 1f));
            });
        }
        private void PopClose(UnityEngine.UIElements.VisualElement panel, System.Action onDone, System.Func<float> size = null)
        {
            // If the panel is null, detached or already hidden, onDone runs at once with no
            // animation.
            if (panel == null || panel.panel == null
                || panel.style.display == UnityEngine.UIElements.DisplayStyle.None)
            {
                onDone?.Invoke(); return;
            }
            // This method never sets display to None itself. The panel is only faded and shrunk,
            // and any hiding is left to onDone.
            panel.experimental.animation.Start(0f, 1f, 140, (e, v) =>
            {
                float o = 1f - v;
                e.style.opacity = o;
                // The scale falls from size() to 0 in step with the opacity.
                float s = o * (size != null ? size() : 1f);
                e.style.scale = new UnityEngine.UIElements.Scale(new UnityEngine.Vector3(s, s, 1f));
            }).OnCompleted(() => onDone?.Invoke());
        }
        // press feedback: classe 'pressed' enquanto o ponteiro está preso no botão.
        private static void Pressable(UnityEngine.UIElements.VisualElement ve)
        {
            if (ve == null) { return; }
            // Capturing the pointer on press keeps the pointer-up event coming to this element
            // even when the pointer has moved off it, so the pressed class can be removed.
            ve.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(e =>
            {
                ve.AddToClassList("pressed");
                UnityEngine.UIElements.PointerCaptureHelper.CapturePointer(ve, e.pointerId);
            });
            ve.RegisterCallback<UnityEngine.UIElements.PointerUpEvent>(e =>
            {
                ve.RemoveFromClassList("pressed");
                // The pointer is released only while this element still holds the capture for that
                // pointer id.
                if (UnityEngine.UIElements.PointerCaptureHelper.HasPointerCapture(ve, e.pointerId))
                {
                    UnityEngine.UIElements.PointerCaptureHelper.ReleasePointer(ve, e.pointerId);
                }
            });
            // Leaving the element or losing the capture also clears the pressed class, so it
            // cannot stay stuck on.
            ve.RegisterCallback<UnityEngine.UIElements.PointerLeaveEvent>(_ => ve.RemoveFromClassList("pressed"));
            ve.RegisterCallback<UnityEngine.UIElements.PointerCaptureOutEvent>(_ => ve.RemoveFromClassList("pressed"));
        }
        // variante COM overlay: o pressed é um elemento separado que recebe a classe 'on'
        // enquanto o botão está pressionado.
        private static void Pressable(UnityEngine.UIElements.VisualElement ve, UnityEngine.UIElements.VisualElement overlay)
        {
            // The base press feedback is registered first. The overlay then gets its own
            // callbacks: 'on' is added on pointer down and removed on pointer up, on leave and on
            // capture loss.
            Pressable(ve);
            if (overlay == null) { return; }
            ve.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(_ => overlay.AddToClassList("on"));
            ve.RegisterCallback<UnityEngine.UIElements.PointerUpEvent>(_ => overlay.RemoveFromClassList("on"));
            ve.RegisterCallback<UnityEngine.UIElements.PointerLeaveEvent>(_ => overlay.RemoveFromClassList("on"));
            ve.RegisterCallback<UnityEngine.UIElements.PointerCaptureOutEvent>(_ => overlay.RemoveFromClassList("on"));
        }
        /// <summary>
        /// Adds only the non-null elements to pbDebugList. The list is not checked for duplicates,
        /// so an element passed twice is stored twice.
        /// </summary>
        private void PbDebug(params UnityEngine.UIElements.VisualElement[] ves)
        {
            foreach (var v in ves) { if (v != null) { pbDebugList.Add(v); } }
        }
        private void ApplyPbDebugOutlines()
        {
            // Outlines every collected element, plus every notch slot and each of its children.
            foreach (var v in pbDebugList) { Outline(v); }
            foreach (var slot in pbNotchList) { Outline(slot); for (int i = 0; i < slot.childCount; i++) { Outline(slot[i]); } }
        }
        private static void Outline(UnityEngine.UIElements.VisualElement v)
        {
            // The border width is 1 when PbDebugOutlines is set and 0 otherwise. Either way these
            // inline widths override any border widths set in the stylesheet. The magenta colour
            // is always written but shows only at width 1.
            float w = PbDebugOutlines ? 1f : 0f;
            v.style.borderTopWidth = w; v.style.borderBottomWidth = w;
            v.style.borderLeftWidth = w; v.style.borderRightWidth = w;
            var m = new UnityEngine.UIElements.StyleColor(new UnityEngine.Color(1f, 0f, 1f, 1f));
            v.style.borderTopColor = m; v.style.borderBottomColor = m;
            v.style.borderLeftColor = m; v.style.borderRightColor = m;
        }
        // PillzBox zoom: layered frame, scrim click = close, info/close buttons, -/+ and min/max
        // pillz, notches, fury pill, ATK/DMG stats, confirm button and a resize handle.
        // The stat values read live from the bound PillzBoxUI.
        private void BuildPillzbox()
        {
            // The scrim starts hidden and is added to root before the panel, so the panel draws
            // above it.
            pbScrim = UITK.E("chud-pb-scrim");
            pbScrim.style.display = DisplayStyle.None;
            UITK.OnClick(pbScrim, () => WithZoomCloseBypass(FightGame.CloseZoom));
            root.Add(pbScrim);

            pbPanel = UITK.E("chud-pbs");
            // hit-blocker do painel: cliques e ponteiro não passam para o que está atrás.
            pbPanel.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(e => e.StopPropagation());
            pbPanel.RegisterCallback<UnityEngine.UIElements.PointerUpEvent>(e => e.StopPropagation());
            pbPanel.RegisterCallback<UnityEngine.UIElements.ClickEvent>(e => e.StopPropagation());

            pbBase = UITK.E("chud-pbs-base");
            // If the sprite fails to load, the base keeps whatever background the stylesheet gives
            // it.
            var bgSpr = UnityEngine.Resources.Load<UnityEngine.Sprite>("HUD/Pillzbox/pb-base");
            if (bgSpr != null)
            {
                pbBase.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(bgSpr);
            }
            var namePlate = UITK.E("chud-pbs-name");
            pbNameLbl = UITK.L("chud-pbs-name-l", "");
            namePlate.Add(pbNameLbl);
            pbBase.Add(namePlate);

            var info = UITK.Btn("chud-pbs-i", "", () => FightGame.OpenZoomInfoBox());
            Pressable(info);
            pbBase.Add(info);
            var x = UITK.Btn("chud-pbs-x", "", () => WithZoomCloseBypass(FightGame.CloseZoom));
            Pressable(x);
            pbBase.Add(x);

            pbMinusPress = UITK.E("chud-pbs-press minus");
            // The pressed overlay ignores picking, so it never takes pointer events away from the
            // button it sits with.
            pbMinusPress.pickingMode = PickingMode.Ignore;
            { var ps = UnityEngine.Resources.Load<UnityEngine.Sprite>("HUD/Pillzbox/pb-minus-pressed");
              if (ps != null) { pbMinusPress.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(ps); } }
            pbBase.Add(pbMinusPress);
            // boundBox is null-conditional, so a tap does nothing when no box is bound. A locked
            // tap is dropped before it reaches the box.
            pbMinus = UITK.Btn("chud-pbs-minus", "", () => { if (!PillzLockedTap()) { boundBox?.OnMinusPillz(); } });
            Pressable(pbMinus, pbMinusPress);
            pbBase.Add(pbMinus);

            // The notch container is created empty here.
            pbNotches = UITK.E("chud-pbs-notches");
            pbBase.Add(pbNotches);

            pbPlusPress = UITK.E("chud-pbs-press plus");
            pbPlusPress.pickingMode = PickingMode.Ignore;
            { var ps = UnityEngine.Resources.Load<UnityEngine.Sprite>("HUD/Pillzbox/pb-plus-pressed");
              if (ps != null) { pbPlusPress.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(ps); } }
            pbBase.Add(pbPlusPress);
            pbPlus = UITK.Btn("chud-pbs-plus", "", () => { if (!PillzLockedTap()) { boundBox?.OnPlusPillz(); } });
            Pressable(pbPlus, pbPlusPress);
            pbBase.Add(pbPlus);
            var min = UITK.Btn("chud-pbs-min", "", () => { if (!PillzLockedTap()) { boundBox?.SetMinPillz(); } });
            var max = UITK.Btn("chud-pbs-max", "", () => { if (!PillzLockedTap()) { boundBox?.SetMaxPillz(); } });
            Pressable(min);
            Pressable(max);
            pbBase.Add(min);
            pbBase.Add(max);

            // Registers these elements so ApplyPbDebugOutlines can outline them.
            PbDebug(namePlate, info, x, pbMinus, pbMinusPress, pbNotches, pbPlus, pbPlusPress, min, max);

            // botão do Fury: ícone, rótulo, face principal e sub-caixa com o custo.
            pbFury = UITK.E("chud-pbs-fury");
            pbFuryBox = UITK.L("chud-pbs-fury-box", "");
            // When FuryIcon is null, the fury box has no background image set here.
            if (FuryIcon != null)
            {
                pbFuryBox.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(FuryIcon);
            }
            pbFury.Add(pbFuryBox);
            pbFuryLbl = UITK.L("chud-pbs-fury-lbl komik", "FURY=");
            pbFury.Add(pbFuryLbl);
            // sub-caixa do custo: texto, ícone da pílula cheia e ")"
            pbFurySubA = UITK.L("chud-pbs-fury-main komik", "");
            pbFury.Add(pbFurySubA);
            pbFurySub = UITK.E("chud-pbs-fury-sub");
            pbFuryCost = UITK.L("chud-pbs-fury-txt", "");
            pbFurySub.Add(pbFuryCost);
            pbFuryPill = UITK.E("chud-pbs-fury-pill");
            if (PillzFullIcon != null)
            {
                pbFuryPill.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(PillzFullIcon);
            }
            pbFurySub.Add(pbFuryPill);
            pbFurySubB = UITK.L("chud-pbs-fury-txt", ")");
            pbFurySub.Add(pbFurySubB);
            pbFury.Add(pbFurySub);
            // The fury control is a plain element rather than a button, so it gets its click
            // through UITK.OnClick behind the same lock check.
            UITK.OnClick(pbFury, () => { if (!PillzLockedTap()) { boundBox?.OnFury(); } });
            pbBase.Add(pbFury);

            // colunas de stats: ATK (poder x pílulas) e DMG
            var atk = UITK.E("chud-pbs-atk");
            pbAtk = UITK.L("chud-pbs-big atk komik", "0");
            atk.Add(pbAtk);
            var aCol = UITK.E("chud-pbs-statcol");
            // ToUpperInvariant keeps the uppercasing of the translated labels independent of the
            // current culture.
            pbAtkLbl = UITK.L("chud-pbs-stat-lbl", T._("Attack").ToUpperInvariant());
            pbAtkSub = UITK.L("chud-pbs-stat-sub", T._("(power x pillz)").ToUpperInvariant());
            aCol.Add(pbAtkLbl);
            aCol.Add(pbAtkSub);
            atk.Add(aCol);
            pbBase.Add(atk);
            var dmg = UITK.E("chud-pbs-dmg");
            var dIc = UITK.E("chud-pbs-dmg-ic");
            if (FuryIcon != null)
            {
                dIc.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(FuryIcon);
            }
            dmg.Add(dIc);
            pbDmg = UITK.L("chud-pbs-big dmg komik", "0");
            dmg.Add(pbDmg);
            pbDmgLbl = UITK.L("chud-pbs-stat-lbl", T._("Damage").ToUpperInvariant());
            dmg.Add(pbDmgLbl);
            pbBase.Add(dmg);

            pbOkPress = UITK.E("chud-pbs-press ok");
            pbOkPress.pickingMode = PickingMode.Ignore;
            { var ps = UnityEngine.Resources.Load<UnityEngine.Sprite>("HUD/Pillzbox/pb-ok-pressed");
              if (ps != null) { pbOkPress.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(ps); } }
            pbBase.Add(pbOkPress);
            // The confirm action runs through WithZoomCloseBypass, as the scrim and close button
            // do.
            pbOk = UITK.Btn("chud-pbs-ok komik", T._("Confirm the stake").ToUpperInvariant(), () => WithZoomCloseBypass(() => boundBox?.OnPlayCard()));
            Pressable(pbOk, pbOkPress);
            pbBase.Add(pbOk);

            PbDebug(pbFury, pbFuryBox, pbFuryLbl, pbFurySub, atk, pbAtk, dmg, pbDmg, pbOk, pbOkPress);

            pbPanel.Add(pbBase);
            // moldura do template SEGUNDO filho (acima de tudo no frame): ignora picking
            pbFrame = UITK.E("chud-pbs-frame");
            pbFrame.pickingMode = PickingMode.Ignore;
            pbPanel.Add(pbFrame);
            pbRoundLbl = UITK.L("chud-pbs-info komik", "");
            // The round label and the frame both ignore picking, so clicks pass through them to
            // the base controls.
            pbRoundLbl.pickingMode = PickingMode.Ignore;
            pbPanel.Add(pbRoundLbl);
            PbDebug(pbRoundLbl);

            // resize handle destacado
            pbResize = UITK.E("chud-pbs-resize");
            var rDisc = UITK.E("chud-pbs-resize-disc");
            rDisc.pickingMode = PickingMode.Ignore;
            var rIc = UITK.L("chud-pbs-resize-ic fas", "\uf424");
            rIc.pickingMode = PickingMode.Ignore;
            rDisc.Add(rIc);
            pbResize.Add(rDisc);
            // A press, a move and a release drive the resize.
            pbResize.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(OnPbResizeDown);
            pbResize.RegisterCallback<UnityEngine.UIElements.PointerMoveEvent>(OnPbResizeMove);
            pbResize.RegisterCallback<UnityEngine.UIElements.PointerUpEvent>(OnPbResizeUp);
            // Losing the capture also ends the resize, so a cancelled drag cannot leave it
            // running.
            pbResize.RegisterCallback<UnityEngine.UIElements.PointerCaptureOutEvent>(_ => EndPbResize());
            pbPanel.Add(pbResize);

            // On every geometry change the skin is laid out first, and then the panel is moved
            // clear of the zoomed card.
            pbPanel.RegisterCallback<UnityEngine.UIElements.GeometryChangedEvent>(_ => { LayoutPillzboxSkin(); KeepClearOfZoomedCard(); });
            // The panel starts hidden. PopOpen is the helper here that sets display back to Flex.
            pbPanel.style.display = DisplayStyle.None;
            root.Add(pbPanel);

            // The fury selector is built once the panel is already in the root.
            BuildPillzboxFury();
        }
        // id do skin de HUD do jogador durante a luta
        private static string PlayerHUDSkinId()
        {
            // Returns FightGame.HudSkinId as it is, with no further lookup.
            return FightGame.HudSkinId;
        }
    }
}
