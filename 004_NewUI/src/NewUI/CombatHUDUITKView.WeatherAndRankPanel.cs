/*
 * Drives several overlay pieces of the combat HUD built with UI Toolkit: a short hit flash on an
 * avatar, pillz icon and status swaps, a weather button with a toggleable text panel and a timed
 * ribbon, a draggable and foldable left rank card, a one-shot slash effect, a speech bubble
 * anchored to a world point, and a dimming layer. Most elements are created lazily on first use,
 * stored in fields, and then shown or hidden by switching display between Flex and None. Public
 * entry points return early until `built` is set. The rank card is placed either at a saved drag
 * position or in a vertical span worked out from the opponent and player panel heights, and
 * geometry-change callbacks re-apply that placement as layout settles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Combat-HUD'ın UITK görünümü (ICombatHUDUITKViewCompositionHost impl'i): avatar isabeti, pillz modu,
    /// hava durumu butonu/paneli/ribbon'u, sol rank paneli, slash efekti, diyalog balonu ve arena ışıkları.
    /// </summary>
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        // ── Tur-sayacı ölçek animasyonu ──
        private void TurnScaleStop() { if (turnScaleAnim != null && turnScaleAnim.isRunning) turnScaleAnim.Stop(); turnScaleAnim = null; if (centerTurnLbl != null) centerTurnLbl.style.scale = new StyleScale(new Scale(Vector3.one)); }

        // ── Avatar isabet / pillz accent ──
        public void HitAvatar(bool isPlayer)
        {
            if (!built) return;
            // The null-conditional means a missing side or avatar ends the call quietly rather
            // than throwing.
            var av = (isPlayer ? player : opponent)?.avatar;
            if (av == null) return;
            av.AddToClassList("hit");
            // The "hit" class is added now and removed by a one-shot callback 180 ms later, giving
            // a short flash.
            UITK.Once(av, () => av.RemoveFromClassList("hit"), 180);
        }
        public void SetPillzMode(bool isPlayer, PillzMode mode)
        {
            if (!built) return;
            var s = isPlayer ? player : opponent;
            var ico = s?.pillzIco; if (ico == null) return;
            // Dope and Consume load their sprites by resource path on every call; any other mode
            // falls back to PillzIcon.
            var spr = mode == PillzMode.Dope ? Resources.Load<Sprite>("UITK/PillzDope")
                    : mode == PillzMode.Consume ? Resources.Load<Sprite>("UITK/PillzConsume")
                    : PillzIcon;
            // If the load returned null, the icon keeps whatever background it had before.
            if (spr != null) ico.style.backgroundImage = new StyleBackground(spr);
            // The same side's status indicator mirrors the mode, with any mode other than Dope or
            // Consume mapped to StatusKind.None.
            SetStatus(isPlayer ? player : opponent, false,
                mode == PillzMode.Dope ? StatusKind.Dope : mode == PillzMode.Consume ? StatusKind.Consume : StatusKind.None);
        }

        // ── Hava durumu: buton + açılır metin paneli ──
        private void EnsureWeatherUI()
        {
            // weatherBtn serves as the marker that both the button and the panel already exist, so
            // repeat calls do nothing.
            if (weatherBtn != null) return;
            weatherBtn = UITK.E("chud-weatherbtn");
            weatherIco = UITK.E("chud-weatherbtn-ico");
            weatherBtn.Add(weatherIco);
            // Click toggles: a panel whose inline display is Flex is hidden, otherwise the request
            // goes to FightGame.ShowWeatherText instead of opening the panel here. The check reads
            // the inline style, so it sees only values set from code, such as the Flex set in
            // ShowWeatherPanel.
            weatherBtn.OnClick(() => { if (weatherPanel != null && weatherPanel.style.display == DisplayStyle.Flex) HideWeatherPanel(); else FightGame.ShowWeatherText(); });
            // The button starts hidden until SetWeatherButton is called with show set to true.
            weatherBtn.style.display = DisplayStyle.None;
            root.Add(weatherBtn);
            weatherPanel = UITK.E("chud-weatherpanel");
            weatherPanelLbl = UITK.L("chud-weatherpanel-lbl", "");
            weatherPanel.Add(weatherPanelLbl);
            // Tapping the panel itself dismisses it.
            weatherPanel.OnClick(HideWeatherPanel);
            weatherPanel.style.display = DisplayStyle.None;
            root.Add(weatherPanel);
            // ApplySideInsets runs on a later scheduler tick, after the new elements are in the
            // tree.
            root.schedule.Execute(ApplySideInsets);
        }
        public void SetWeatherButton(bool show, Sprite icon)
        {
            if (!built) return;
            EnsureWeatherUI();
            weatherBtn.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            // A null icon keeps the previously set sprite.
            if (icon != null) weatherIco.style.backgroundImage = new StyleBackground(icon);
            // Hiding the button also closes the panel, so it cannot stay open without its toggle.
            if (!show) HideWeatherPanel();
        }
        public void ShowWeatherPanel(string text)
        {
            if (!built) return;
            EnsureWeatherUI();
            // EnsureWeatherUI runs first, so the label exists even if the button was never shown.
            weatherPanelLbl.text = text;
            weatherPanel.style.display = DisplayStyle.Flex;
            Bump(weatherPanel);
        }
        public void HideWeatherPanel() { if (weatherPanel != null) weatherPanel.style.display = DisplayStyle.None; }

        // ── Hava ribbon: kısa süreli pill (3 sn sonra gizlenir) ──
        public void ShowWeatherRibbon(string text)
        {
            // The ribbon and its label are not created here; until they exist this method does
            // nothing.
            if (!built || ribbon == null || ribbonLbl == null) return;
            ribbonLbl.text = text;
            ribbon.style.display = DisplayStyle.Flex;
            Bump(ribbonLbl);
            // Pausing the pending hide before scheduling a new one restarts the 3000 ms countdown
            // for each new text, so an older timer cannot hide fresh text early.
            weatherRibbonHide?.Pause();
            weatherRibbonHide = UITK.Once(ribbon, () => ribbon.style.display = DisplayStyle.None, 3000);
        }

        // ── Sol RANK paneli: başlık + zaman + kaydırılır sıra listesi; katlanınca ikon ──
        private void EnsureRankPanel()
        {
            if (rankPanel != null) return;
            // Built once; rankPanel doubles as the "already built" marker checked above.
            rankPanel = UITK.E("chud-rankpanel chud-rankpanel--bd ur-skin");
            UrSkin.Attach(rankPanel);
            var head = UITK.E("chud-rankpanel-head");
            head.Add(UITK.L("chud-rankpanel-ic fas", "\uF091"));
            // Folding only sets the flag and reapplies state; unfolding happens only through a tap
            // on the icon.
            rankFoldBtn = UITK.Btn("chud-rankpanel-fold fas", "\uF068", () => { rankFolded = true; ApplyRankFoldState(); }); // küçültme: kartı ikona indirir
            rankTitle = UITK.L("chud-rankpanel-title komik", "");
            head.Add(rankTitle);
            head.Add(rankFoldBtn);
            rankPanel.Add(head);
            rankTimer = UITK.L("chud-rankpanel-timer", ""); // zaman metni
            rankPanel.Add(rankTimer);
            // Starts hidden; ApplyRankFoldState shows either this label or the scroll list,
            // depending on rankSurvivorMode.
            rankSurvivor = UITK.L("chud-rankpanel-survivor", ""); // Survivor modu: tek-satır seyir metni
            rankSurvivor.style.display = DisplayStyle.None;
            rankPanel.Add(rankSurvivor);
            rankScroll = new ScrollView(ScrollViewMode.Vertical);
            rankScroll.AddToClassList("chud-rankpanel-scroll");
            // Scrollbars are hidden, so EnableDragScroll is what lets the list move.
            rankScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            rankScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            UITK.EnableDragScroll(rankScroll);
            // Rows go into the content container, which SetLeftRankingLines clears and refills.
            rankRowsHost = rankScroll.contentContainer;
            rankPanel.Add(rankScroll);
            // The card stays hidden until ApplyRankPanelVisibility decides otherwise.
            rankPanel.style.display = DisplayStyle.None;
            root.Add(rankPanel);
            rankIcon = UITK.E("chud-rankicon ur-skin"); // küçültülmüş hali: katlanınca görünen ikon
            UrSkin.Attach(rankIcon);
            rankIcon.Add(UITK.L("chud-rankicon-ic fas", "\uF091"));
            rankIcon.style.display = DisplayStyle.None;
            root.Add(rankIcon);
            // Sürükleme: handle = kart başlığı; hareket eden = kart. İkona dokunmak kartı geri açar.
            MakeRankDraggable(head, rankPanel, null);
            // The icon is both the handle and the moved element, and a tap without a drag unfolds
            // the card. Both handles write the same rankPos, so the card and the icon share one
            // position.
            MakeRankDraggable(rankIcon, rankIcon, () => { rankFolded = false; ApplyRankFoldState(); });
            // yan paneller yerleşince kartın dikey aralığını yeniden hesapla
            if (opponent?.panel != null) opponent.panel.RegisterCallback<GeometryChangedEvent>(_ => ApplyRankPanelSpan());
            // Either side panel changing size recomputes the span, because the card sits between
            // them.
            if (player?.panel != null) player.panel.RegisterCallback<GeometryChangedEvent>(_ => ApplyRankPanelSpan());
            root.RegisterCallback<GeometryChangedEvent>(_ => ApplyRankPos()); // ekran boyutu değişince kart konumu yeniden klemplenir
            // Applies the initial title, row visibility and position before layout has run.
            ApplyRankFoldState();
            // Deferred to a scheduled callback so resolved heights exist; ApplyRankPanelSpan
            // returns early while they are NaN.
            rankPanel.schedule.Execute(() => { ApplySideInsets(); ApplyRankPanelSpan(); });
        }
        // Konum başlığı tutup sürükleyerek değişir (sahneler arası korunur).
        private void MakeRankDraggable(VisualElement handle, VisualElement moved, Action onTap)
        {
            // Each call gets its own gesture state, captured by the closures below, so the header
            // and the icon track drags separately.
            bool down = false, dragging = false; int pid = -1; Vector2 start = default, origin = default;
            // Only the primary button starts a gesture; the element's layout origin is recorded
            // and the pointer is captured so move and up events keep arriving.
            handle.RegisterCallback<PointerDownEvent>(e => { if (e.button != 0) return; down = true; dragging = false; pid = e.pointerId; start = e.position; origin = new Vector2(moved.layout.x, moved.layout.y); handle.CapturePointer(pid); });
            handle.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Events from any pointer other than the one that started the gesture are ignored.
                if (!down || e.pointerId != pid) return;
                Vector2 d = (Vector2)e.position - start;
                // 36 is 6 squared: a move of (4,4) gives 32 and still counts as a tap, while (5,4)
                // gives 41 and becomes a drag.
                if (!dragging && d.sqrMagnitude > 36f) dragging = true; // 6px eşiği
                // Once dragging, the event is stopped, and the new position is origin plus the
                // total delta, clamped in SetRankPos.
                if (dragging) { e.StopPropagation(); SetRankPos(origin + d, moved); }
            });
            // Ends the gesture and resets state; onTap runs only if the movement never passed the
            // drag threshold. A null event skips the pointer-id check.
            void release(PointerUpEvent e) { if (!down || (e != null && e.pointerId != pid)) return; handle.ReleasePointer(pid); bool wasDrag = dragging; down = false; dragging = false; pid = -1; if (!wasDrag) onTap?.Invoke(); }
            handle.RegisterCallback<PointerUpEvent>(release);
            // Losing capture ends the gesture in the same way as a pointer up.
            handle.RegisterCallback<PointerCaptureOutEvent>(e => release(null));
        }
        private void SetRankPos(Vector2 p, VisualElement moved) // root koordinatı (sol/üst) — kart panelin İÇİNDE kalsın
        {
            float mw = moved.layout.width, mh = moved.layout.height;
            float pw = root.layout.width, ph = root.layout.height;
            // Before the first layout pass widths are NaN, so the drag step is dropped.
            if (float.IsNaN(mw) || float.IsNaN(pw)) return;
            // Clamps so the element stays inside root: with root 1000 wide and card 200, x 900
            // becomes 800 and x -20 becomes 0; Max(0,…) covers an element wider than root.
            rankPos = new Vector2(Mathf.Clamp(p.x, 0f, Mathf.Max(0f, pw - mw)), Mathf.Clamp(p.y, 0f, Mathf.Max(0f, ph - mh)));
            ApplyRankPos();
        }
        // Kayıtlı konum varsa kartı (ve ikonu) oraya yerleştirir; katlı değilken kart panelin içine klemplenir.
        private void ApplyRankPos()
        {
            if (!rankPos.HasValue || rankPanel == null || root == null) return;
            float pw = root.layout.width; // layout henüz hazır değilse NaN/0 olabilir
            // Returns while root has no usable width, before layout or while it is collapsed.
            if (float.IsNaN(pw) || pw < 1f) return;
            float w = rankPanel.resolvedStyle.width, rootH = root.layout.height;
            // Height is the computed span capped at root height, or the card's current layout
            // height before any span exists.
            float h = rankSpanH > 0 ? Mathf.Min(rankSpanH, rootH) : rankPanel.layout.height;
            var p = rankPos.Value;
            // Folded, the clamp against the card is skipped and the icon uses the stored position
            // as is.
            if (!rankFolded && !float.IsNaN(w) && !float.IsNaN(h)) p = new Vector2(Mathf.Clamp(p.x, 0f, Mathf.Max(0f, pw - w)), Mathf.Clamp(p.y, 0f, Mathf.Max(0f, rootH - h)));
            rankPanel.style.left = p.x; rankPanel.style.top = p.y;
            rankPanel.style.bottom = StyleKeyword.Auto; // clear stale bottom-anchor (Span metodundan)
            // Height is written only when it is meaningful, so a zero or NaN height never
            // collapses the card.
            if (h > 1f) rankPanel.style.height = h;
            // The icon shares the card's corner, so unfolding reopens the card where the icon was.
            if (rankIcon != null) { rankIcon.style.left = p.x; rankIcon.style.top = p.y; }
        }
        private void ApplyRankFoldState()
        {
            if (rankPanel == null) return;
            // Survivor mode swaps the scroll list for the single streak label.
            if (rankScroll != null) rankScroll.style.display = rankSurvivorMode ? DisplayStyle.None : DisplayStyle.Flex;
            if (rankSurvivor != null) rankSurvivor.style.display = rankSurvivorMode ? DisplayStyle.Flex : DisplayStyle.None;
            // The timer row shows only when it has text.
            if (rankTimer != null) rankTimer.style.display = string.IsNullOrEmpty(rankTimer.text) ? DisplayStyle.None : DisplayStyle.Flex;
            if (rankTitle != null) rankTitle.text = rankTitleText;
            if (rankIcon != null) rankIcon.tooltip = rankTitleText;
            ApplyRankPanelVisibility();
            ApplyRankPos();
        }
        // Dikey kart konumu/yüksekliği: rakip paneli altından oyuncu paneli üstüne kadar.
        private void ApplyRankPanelSpan()
        {
            // Needs the card and both side panels; otherwise the span cannot be measured.
            if (rankPanel == null || opponent?.panel == null || player?.panel == null) return;
            float oh = opponent.panel.resolvedStyle.height, ph = player.panel.resolvedStyle.height;
            if (float.IsNaN(oh) || float.IsNaN(ph)) return;
            UITK.GetSafeArea(root, out float sT, out float sB);
            // The smaller safe-area inset is used as the margin at both ends. Example: sT 40, sB
            // 20 gives 20; opponent height 120 makes top 2+20+120+6 = 148; player height 100 makes
            // bottom 128; root height 1000 gives a span of 724.
            float sTop = Mathf.Min(sT, sB), rootH = root.layout.height;
            rankSpanTop = 2f + sTop + oh + 6f;
            float bot = 2f + sTop + ph + 6f;
            if (!float.IsNaN(rootH) && rootH > 1f) rankSpanH = rootH - rankSpanTop - bot;
            // A saved drag position wins; ApplyRankPos then uses the new span only as the card's
            // height.
            if (rankPos.HasValue) { ApplyRankPos(); return; }
            // With no saved position, top and bottom anchors let the card stretch between the two
            // panels.
            rankPanel.style.top = rankSpanTop;
            rankPanel.style.bottom = bot;
            if (rankIcon != null) rankIcon.style.top = rankSpanTop;
        }
        private void ApplyRankPanelVisibility()
        {
            if (rankPanel == null) return;
            var on = hud.RankPanelOn; // gerçek görünürlük presenter'daki duruma bağlı
            // The card shows only when wanted and unfolded, the icon only when wanted and folded,
            // so at most one of them is visible.
            rankPanel.style.display = (on && !rankFolded) ? DisplayStyle.Flex : DisplayStyle.None;
            if (rankIcon != null) rankIcon.style.display = (on && rankFolded) ? DisplayStyle.Flex : DisplayStyle.None; // katlanınca küçük ikon kalır
        }

        /// <summary>
        /// Goes through EnsureHud and has no `built` check, so suppression can be recorded before
        /// the HUD is built.
        /// </summary>
        public void SetRankPanelSuppressed(bool suppressed) { EnsureHud().SetRankPanelSuppressed(suppressed); ApplyRankPanelVisibility(); }
        public void SetLeftRankingVisible(bool show)
        {
            if (!built) return;
            EnsureRankPanel();
            // Records the wish with the hud object; actual display then follows RankPanelOn.
            hud.SetRankPanelWanted(show);
            ApplyRankPanelVisibility();
        }
        // Survivor modu: liste yerine tek-satır seyir metni
        public void SetLeftRankingSurvivor(string streakText)
        {
            if (!built) return;
            EnsureRankPanel();
            // Survivor mode always asks for the panel to be shown.
            hud.SetRankPanelWanted(true);
            ApplyRankPanelVisibility();
            // Clearing the timer text makes ApplyRankFoldState hide the timer row.
            rankTitleText = "Survivor"; rankTimer.text = ""; rankSurvivor.text = streakText; rankSurvivorMode = true; ApplyRankFoldState();
        }
        public void SetLeftRankingHeader(string title)
        {
            if (!built) return;
            EnsureRankPanel();
            hud.SetRankPanelWanted(true);
            ApplyRankPanelVisibility();
            rankTitleText = title;
            // Setting a header switches back from survivor mode to the list.
            rankSurvivorMode = false;
            ApplyRankFoldState();
        }
        // Zaman metni; boşsa satır gizlenir.
        public void SetLeftRankingTimer(string text)
        {
            // rankTimer exists only once the panel has been built; setting the timer does not
            // build it.
            if (!built || rankTimer == null) return;
            rankTimer.text = text;
            ApplyRankFoldState();
        }
        public void SetLeftRankingLines(List<ResultRankingLine> lines)
        {
            if (!built) return;
            EnsureRankPanel();
            // Clearing comes before the null check, so passing null empties the list.
            rankRowsHost.Clear();
            if (lines == null) return;
            int prev = -1;
            foreach (var ln in lines)
            {
                // A separator marks a gap in ranks: 1, 2, 3, 7 puts one between 3 and 7. Equal or
                // falling ranks add none.
                if (prev != -1 && ln.Rank - prev > 1) rankRowsHost.Add(UITK.E("chud-rank-sep")); // sıra atlaması varsa ayırıcı
                prev = ln.Rank;
                rankRowsHost.Add(BuildRankRow(ln, null, true));
            }
        }
        // "Rank Up!"/"Rank Down!": rank panelinin ortasından float metin
        public void ShowRankGain(string text, bool positive) { if (built && rankPanel != null) SpawnFloatText(rankPanel.worldBound.center, text, positive ? global::FightFXsUI.TEXT_COLOR.DIAMOND_GREEN : global::FightFXsUI.TEXT_COLOR.DIAMOND_RED, true, 1.5f); }
        // Slash sprite'ı ilk kullanımda yüklenir
        static Sprite SlashSprite
        {
            get
            {
                // Cached in a static; if the load returns null it is retried on the next access.
                if (s_slashSprite == null) s_slashSprite = Resources.Load<Sprite>("UITK/FXSlash");
                return s_slashSprite;
            }
        }
        public void ShowSlash(Vector3 worldPos, float scale)
        {
            if (!built || root == null) return;
            // Points that do not map into the panel show no slash.
            if (!WorldAnchor.WorldToPanel(FightCam, worldPos, root, out var p)) return; // panele düşmüyorsa gösterme
            var ve = UITK.E("chud-slash");
            if (SlashSprite != null) ve.style.backgroundImage = new StyleBackground(SlashSprite);
            // Ignoring picking keeps the effect from blocking input underneath.
            ve.pickingMode = PickingMode.Ignore;
            ve.style.position = Position.Absolute;
            ve.style.translate = FxCenter;
            ve.style.left = p.x; ve.style.top = p.y;
            // After adding, the animation runs for 500 ms: at t=0 scale is 0.6×scale and opacity
            // 0, at t=0.2 opacity reaches 1, at t=1 scale is 1.5×scale and opacity 0, and then the
            // element is removed.
            root.Add(ve);
            // 500ms: ölçek scale·0.6 → scale·1.5, opaklık hızlı giriş / yavaş çıkış, sonunda kaldırılır
            ve.experimental.animation.Start(0f, 1f, 500, (e, t) => { float s = scale * (0.6f + t * 0.9f); e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f))); e.style.opacity = t < 0.2f ? t / 0.2f : 1f - (t - 0.2f) / 0.8f; })
              .OnCompleted(() => ve.RemoveFromHierarchy());
        }
        // ShowDialog: kartın yanında konuşma balonu + kuyruk; süre sonunda kapanır, onTap verilirse dokunuşla tetiklenir.
        public void ShowDialog(string text, Vector3 worldPos, bool isPlayerCard, float seconds = 4f, Action onTap = null)
        {
            if (!built || root == null) return;
            if (!WorldAnchor.WorldToPanel(FightCam, worldPos, root, out var p)) return; // panele düşmüyorsa gösterme
            // The bubble and tail are created once and reused for every later dialog.
            if (dialogBubble == null)
            {
                dialogTail = UITK.E("chud-dialog-tail");
                dialogTail.pickingMode = PickingMode.Ignore;
                root.Add(dialogTail); // tail ÖNCE → kuyruk balonun altında çizilsin
                dialogBubble = UITK.L("chud-dialog", "");
                dialogBubble.pickingMode = PickingMode.Ignore; // varsayılan: tıklamalar alttaki öğelere geçsin
                // Pointer-down is stopped only while a tap handler is set, so taps do not also
                // reach elements below.
                dialogBubble.RegisterCallback<PointerDownEvent>(e => { if (dialogOnTap != null) e.StopPropagation(); });
                dialogBubble.RegisterCallback<ClickEvent>(e => { if (dialogOnTap == null) return; e.StopPropagation(); dialogOnTap(); });
                root.Add(dialogBubble);
                // boyut belli olunca balonu ve kuyruğu yerleştir
                dialogBubble.RegisterCallback<GeometryChangedEvent>(_ => PositionDialogBubble());
            }
            // The anchor is stored for PositionDialogBubble, which runs whenever the bubble's
            // geometry changes.
            dialogAnchorX = p.x;
            dialogAnchorY = p.y;
            dialogAnchorIsPlayer = isPlayerCard;
            dialogBubble.text = text;
            dialogOnTap = onTap;
            dialogBubble.pickingMode = onTap != null ? PickingMode.Position : PickingMode.Ignore; // onTap varsa balon dokunuş alır
            // ön konum; kesin konum PositionDialogBubble'da
            dialogBubble.style.left = p.x; dialogBubble.style.top = p.y + (isPlayerCard ? -DIALOG_CARD_GAP : DIALOG_CARD_GAP);
            dialogBubble.style.display = DisplayStyle.Flex;
            dialogTail.style.display = DisplayStyle.Flex;
            // The previous hide timer is paused so it cannot close the new text.
            Bump(dialogBubble); dialogHide?.Pause();
            // Locals are captured so the hide callback acts on these exact elements.
            var b = dialogBubble; var t = dialogTail;
            // Seconds become milliseconds: 4 gives 4000 and 2.5 gives 2500.
            dialogHide = UITK.Once(dialogBubble, () => { b.style.display = DisplayStyle.None; t.style.display = DisplayStyle.None; }, Mathf.RoundToInt(seconds * 1000f));
        }
        /// <summary>
        /// Besides hiding, this clears the tap handler and picking so a hidden bubble intercepts
        /// nothing.
        /// </summary>
        public void HideDialog() { dialogHide?.Pause(); dialogOnTap = null; if (dialogBubble != null) dialogBubble.pickingMode = PickingMode.Ignore; if (dialogBubble != null) dialogBubble.style.display = DisplayStyle.None; if (dialogTail != null) dialogTail.style.display = DisplayStyle.None; }
        // Balonu oyuncu kartında üste, rakip kartında alta yerleştirir ve yatayda panel içine klempler; kuyruk ankor noktasına bakar.
        private void PositionDialogBubble()
        {
            // Skipped while the bubble is hidden.
            if (dialogTail == null || dialogBubble == null || dialogBubble.resolvedStyle.display == DisplayStyle.None) return;
            var bwb = dialogBubble.worldBound;         // gerçek ekran piksel
            var pwb = root.worldBound;
            float hw = bwb.width * 0.5f, hh = bwb.height * 0.5f;
            // Skipped until the bubble has a real size.
            if (hw <= 1f || hh <= 1f) return;
            // Keeps an 8 px margin on each side: with width 1000 and a bubble 200 wide (hw 100),
            // cx stays within 108 to 892.
            float cx = Mathf.Clamp(dialogAnchorX, hw + 8f, pwb.width - hw - 8f);
            // Player cards get the bubble above the anchor, opponent cards below it, each offset
            // by the gap plus 8 and half the bubble height.
            float cy = dialogAnchorIsPlayer ? (dialogAnchorY - DIALOG_CARD_GAP - 8f) - hh : (dialogAnchorY + DIALOG_CARD_GAP + 8f) + hh;
            // Writes only on a change above 0.5 px, so repeated geometry callbacks settle instead
            // of rewriting the style each time.
            if (Mathf.Abs(dialogBubble.style.left.value.value - cx) > 0.5f) dialogBubble.style.left = cx;
            if (Mathf.Abs(dialogBubble.style.top.value.value - cy) > 0.5f) dialogBubble.style.top = cy;
            float left = cx - hw, bottom = cy - hh;    // balonun sol/üst kenarı
            // The tail follows the anchor but stays at least 10 px from the bubble's left edge and
            // 24 px from its right.
            dialogTail.style.left = Mathf.Clamp(dialogAnchorX - 7f, left + 10f, left + bwb.width - 24f); // kuyruk balon kenarları içinde
            // The tail goes 7 px above the bubble's lower edge for player cards, and 7 px above
            // its top edge otherwise.
            dialogTail.style.top = dialogAnchorIsPlayer ? bottom + bwb.height - 7f : bottom - 7f;
        }

        // ── Arena ışıkları: HUD'un arkasında karartma katmanı ──
        public void SetArenaLights(bool off, bool now = false)
        {
            if (!built || root == null) return;
            // The dimming layer is created once, on first use.
            if (lightsOut == null)
            {
                lightsOut = UITK.E("chud-lightsout");
                lightsOut.pickingMode = PickingMode.Ignore;
                root.Insert(0, lightsOut); // tüm HUD'un arkasında
            }
            // Both flags map to USS classes that are set or cleared on every call; off=true adds
            // "on".
            lightsOut.EnableInClassList("now", now);
            lightsOut.EnableInClassList("on", off);
        }
    }
}
