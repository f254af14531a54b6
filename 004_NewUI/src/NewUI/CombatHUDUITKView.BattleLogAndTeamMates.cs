/*
 * Builds and drives several secondary combat HUD pieces: the battle-log bottom sheet, the small
 * in-place result bars, the teammate strip with its menu, voice, emote and ability bubbles, the
 * emote picker, and the battle-tip box. Each Build method creates its elements once and adds them
 * to root. The public Show, Hide, Refresh and Set methods then only switch display styles, classes
 * and text, and return early when the view is not built or the element is missing. Teammate and
 * tip actions go to whichever host object the last Show call bound (boundMates, boundTip), and the
 * matching Hide clears that binding. Whether the battle log is open is stored in hud, not in this
 * view.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using TMPro;
using DG.Tweening;
using static T;

namespace NewUI
{
    /// <summary>Combat HUD UI Toolkit presentation view.</summary>
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        public void HideWaiting()
        {
            if (waitPanel == null) return;
            waitPanel.style.display = DisplayStyle.None;
        }
        public void HideResult()
        {
            // Returns early unless the view is built and the result panel exists, so it is
            // harmless to call before the result screen has ever been shown.
            if (!built || resultPanel == null) return;
            // The flag guards the unsubscribe so it runs once per subscription; resetting it keeps
            // a second HideResult from unsubscribing again.
            if (tourneySubscribed) { FightGame.UnsubscribeTourney(RefreshTourneyTimer); tourneySubscribed = false; }
            xpCountItem?.Pause();
            resPulse?.Pause(); resPulse = null;
            // StyleKeyword.Null drops the inline scale so the button falls back to its stylesheet
            // scale once the pulse tween is paused.
            if (resRematchBtn != null) resRematchBtn.style.scale = StyleKeyword.Null;
            resultPanel.style.display = DisplayStyle.None;
            FightGame.ReplaceMissionsToast();
            // Clearing the bound result, lifting the rank-panel suppression and releasing the
            // modal in this order leaves no state tied to the closed overlay.
            boundResult = null;
            SetRankPanelSuppressed(false);
            UINavMng.ReleaseModal(resultPanel);
        }

        // A row of the Result VS-card: avatar (tiered frame + cert) + name/meta + life.
        void FillVsRow(VisualElement row, Player p, int life)
        {
            // Does nothing when the row or player is missing, or when any of the three expected
            // child elements is absent.
            if (row == null || p == null) return;
            var av = row.Q(className: "chud-vs-av");
            var col = row.Q(className: "chud-vs-col");
            var score = row.Q<Label>(className: "chud-vs-score");
            if (av == null || col == null || score == null) return;
            if (!string.IsNullOrEmpty(p.PictureURL)) LoadRemote(p.PictureURL, av);
            av.Query(className: "av-frame").ForEach(f => f.RemoveFromHierarchy());   // clear stale tier every refill
            UITK.ApplyAvatarFrame(av, p);   // rarity tier ring
            UITK.SetAvatarCert(av, p);      // cert frame, applied right after the ring
            // The column is cleared first because the row is refilled on each use; otherwise names
            // and meta lines would pile up.
            col.Clear();
            col.Add(UITK.L("chud-vs-name", p.Name));
            var meta = UITK.PlayerMeta(p, "chud-vs-sub", false, true);
            // Builds the same localized level text as the meta row and tags the label whose text
            // matches exactly; if the formats ever differ, no label is tagged and nothing fails.
            string lvl = T._("Lv.{0}", BradaRio.ToDisplayedLevel(p.LevelNumber));
            meta.Query<Label>(null, "pi-txt").ForEach(t => { if (t.text == lvl) t.AddToClassList("komik"); });
            col.Add(meta);
            // Life is written as a plain integer, for example 37 becomes "37".
            score.text = life.ToString();
        }

        // ---- Battle log — bottom sheet (over the POV, above the cards) ----
        bool blogShown => hud.BattleLogShown;

        /// <summary>
        /// The host holds the scrim and the sheet and stays hidden until ShowBattleLog; a scrim
        /// tap, the close button and a swipe all end in HideBattleLog.
        /// </summary>
        void BuildBattleLog()
        {
            blogHost = UITK.E("gp-root chud-log-host");
            blogHost.style.display = DisplayStyle.None;
            blogScrim = UITK.E("scrim");
            UITK.OnClick(blogScrim, HideBattleLog);
            blogHost.Add(blogScrim);

            blogPanel = UITK.E("sheet gp-sheet chud-log");
            blogPanel.Add(UITK.E("grab"));
            var hd = UITK.E("sh-head");
            hd.Add(UITK.L("h3", T._("Battle log")));
            hd.Add(UITK.CloseBtn(HideBattleLog));
            blogPanel.Add(hd);
            blogScroll = UITK.SheetScroll();
            blogScroll.style.flexGrow = 1f; blogScroll.style.minHeight = 0f;   // body flexes; never clips on short screens
            blogText = UITK.L("chud-log-txt", "");
            blogScroll.Add(blogText);
            blogPanel.Add(blogScroll);
            // A swipe on the scroll body closes the sheet through the same HideBattleLog path.
            UITK.EnableSheetSwipe(blogScroll, blogPanel, HideBattleLog);
            blogHost.Add(blogPanel);
            root.Add(blogHost);
        }

        public void ToggleBattleLog(string logText)
        {
            if (!built) return;
            // hud decides whether this toggle opens or closes; the text is only used when it
            // opens.
            if (hud.ToggleBattleLogOpens()) ShowBattleLog(logText);
            else HideBattleLog();
        }

        public void ShowBattleLog(string logText)
        {
            if (!built || blogPanel == null) return;
            // A null log is shown as empty text instead of being passed to the label.
            blogText.text = logText ?? "";
            // CancelClose is called on blogPanel, the same element HideBattleLog hands to
            // CloseSheet, whose callback later hides the host; it runs before the host is shown
            // again.
            UITK.CancelClose(blogPanel);
            blogHost.style.display = DisplayStyle.Flex;
            blogScrim.AddToClassList("on");
            blogPanel.AddToClassList("on");
            UITK.SheetIn(blogPanel);
            // Each opening starts scrolled to the top, whatever offset was left from the last
            // view.
            blogScroll.scrollOffset = Vector2.zero;
            // The open state is stored in hud; blogShown and IsBattleLogShown read it back from
            // there.
            hud.SetBattleLogShown(true);
        }

        public void SetBattleLogText(string logText)
        {
            // Updates the text without touching visibility, so it may run while the sheet is
            // hidden and the new text is shown on the next open.
            if (!built || blogText == null) return;
            blogText.text = logText ?? "";
        }

        public bool IsBattleLogShown() => blogShown;

        public void HideBattleLog()
        {
            // The blogShown check makes repeated hides no-ops, including taps during the closing
            // animation.
            if (!built || blogPanel == null || !blogShown) return;
            // The flag is cleared at once, before the close finishes, so IsBattleLogShown already
            // reports false during the closing animation.
            hud.SetBattleLogShown(false);
            // The callback removes the "on" classes and hides the host only after CloseSheet's 240
            // ms run, so the sheet can animate out while still displayed.
            UITK.CloseSheet(blogScrim, blogPanel, () =>
            {
                blogScrim.RemoveFromClassList("on");
                blogPanel.RemoveFromClassList("on");
                blogHost.style.display = DisplayStyle.None;
            }, 240);
        }

        // ---- Small in-place result (bars over the POV, no overlay) ----
        void BuildSmallResult()
        {
            // Two mirrored columns, opponent first and then player, each with name, life, pillz,
            // win/lose mark and K.O label, with "VS" between them.
            smallPanel = UITK.E("chud-small");
            var row = UITK.E("chud-small-row");
            var opp = UITK.E("chud-small-col");
            smallOppName = UITK.L("chud-small-name");
            smallOppMark = UITK.L("chud-small-mark");
            smallOppKO = UITK.L("chud-small-ko", T._("K.O"));
            opp.Add(smallOppName);
            // SmallStat returns the icon row and hands back its value label through out, which
            // ShowSmallResult later fills.
            opp.Add(SmallStat("UITK/LifeIT", out smallOppLife));
            opp.Add(SmallStat("UITK/PillzFull", out smallOppPillz));
            opp.Add(smallOppMark);
            opp.Add(smallOppKO);
            row.Add(opp);
            row.Add(UITK.L("chud-small-vs", "VS"));
            var pl = UITK.E("chud-small-col");
            smallPlName = UITK.L("chud-small-name");
            smallPlMark = UITK.L("chud-small-mark");
            smallPlKO = UITK.L("chud-small-ko", T._("K.O"));
            pl.Add(smallPlName);
            pl.Add(SmallStat("UITK/LifeIT", out smallPlLife));
            pl.Add(SmallStat("UITK/PillzFull", out smallPlPillz));
            pl.Add(smallPlMark);
            pl.Add(smallPlKO);
            row.Add(pl);
            smallPanel.Add(row);
            smallSwapBtn = UITK.Btn("chud-obtn", T._("Watch my fight"), () => FightGame.SwapWatchingBattle());
            smallPanel.Add(smallSwapBtn);
            // Starts hidden until ShowSmallResult is called.
            smallPanel.style.display = DisplayStyle.None;
            root.Add(smallPanel);
        }

        /// <summary>
        /// Fills both columns from the arguments; the K.O labels and the swap button are displayed
        /// only when their flags are true.
        /// </summary>
        public void ShowSmallResult(string oppName, int oppLife, int oppPillz, bool oppWin, bool oppLose, bool oppKO,
                                    string plName, int plLife, int plPillz, bool plWin, bool plLose, bool plKO, bool showSwap)
        {
            if (!built || smallPanel == null) return;
            smallOppName.text = oppName;
            smallOppLife.text = oppLife.ToString();
            smallOppPillz.text = oppPillz.ToString();
            SetSmallMark(smallOppMark, oppWin, oppLose);
            smallOppKO.style.display = oppKO ? DisplayStyle.Flex : DisplayStyle.None;
            smallPlName.text = plName;
            smallPlLife.text = plLife.ToString();
            smallPlPillz.text = plPillz.ToString();
            SetSmallMark(smallPlMark, plWin, plLose);
            smallPlKO.style.display = plKO ? DisplayStyle.Flex : DisplayStyle.None;
            smallSwapBtn.style.display = showSwap ? DisplayStyle.Flex : DisplayStyle.None;
            smallPanel.style.display = DisplayStyle.Flex;   // bar over the POV — not a modal
            // smallResultShown tracks the bars' visibility and is cleared again by
            // HideSmallResult.
            smallResultShown = true;
        }

        static VisualElement SmallStat(string res, out Label val)
        {
            var row = UITK.E("chud-small-stat-row");
            var ic = UITK.E("chud-small-stat-ic");
            // When the sprite is not found, the icon keeps no background but the row and its value
            // label are still built.
            var s = Resources.Load<Sprite>(res);
            if (s != null) ic.style.backgroundImage = new StyleBackground(s);
            row.Add(ic);
            val = UITK.L("chud-small-stat");
            row.Add(val);
            return row;
        }

        /// <summary>
        /// Example: win=true, lose=false gives class "win", text WIN and a visible mark; both false
        /// gives empty text and a hidden mark; both true sets both classes but the text is WIN
        /// because win is tested first.
        /// </summary>
        static void SetSmallMark(Label mark, bool win, bool lose)
        {
            mark.EnableInClassList("win", win);
            mark.EnableInClassList("lose", lose);
            mark.text = win ? T._("WIN") : lose ? T._("LOSE") : "";
            mark.style.display = (win || lose) ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void HideSmallResult()
        {
            if (!built || smallPanel == null) return;
            smallPanel.style.display = DisplayStyle.None;
            smallResultShown = false;
        }

        // ---- Teammates + quick emotes (strip of mate chips + voice bubbles + emote bubbles) ----
        void BuildTeamMates()
        {
            // Strip order is opponent mate chip, my mate chip, menu, voice bubbles, emote bubbles;
            // only my mate chip is clickable and it opens the menu.
            matesStrip = UITK.E("chud-mates");
            oppMateChip = UITK.E("chud-mate-chip opp");
            matesStrip.Add(oppMateChip);
            mateChip = UITK.E("chud-mate-chip");
            UITK.OnClick(mateChip, ToggleMateMenu);
            matesStrip.Add(mateChip);
            // mate menu: help, watch, emotes
            mateMenu = UITK.E("chud-mate-menu");
            mateHelpBtn = UITK.Btn("chud-obtn", T._("Ask for help"), () =>
            {
                // With no host bound the action is skipped, but the menu still closes.
                boundMates?.OnNeedHelp();
                HideMateMenu();
            });
            // Label is left empty here; ShowTeamMates sets it according to whether the mate is me.
            mateWatchBtn = UITK.Btn("chud-obtn", "", () =>
            {
                boundMates?.OnWatchMateFight();
                HideMateMenu();
            });
            var emBtn = UITK.Btn("chud-obtn", T._("Emotes"), ToggleEmotePicker);
            mateMenu.Add(mateHelpBtn);
            mateMenu.Add(mateWatchBtn);
            mateMenu.Add(emBtn);
            mateMenu.style.display = DisplayStyle.None;
            matesStrip.Add(mateMenu);
            // the voice bubbles: mate lines / my lines
            bubbleMate = UITK.E("chud-mate-bubble mate");
            bubbleMateLbl = UITK.L("");
            bubbleMate.Add(bubbleMateLbl);
            bubbleMate.style.display = DisplayStyle.None;
            matesStrip.Add(bubbleMate);
            bubbleMine = UITK.E("chud-mate-bubble mine");
            bubbleMineLbl = UITK.L("");
            bubbleMine.Add(bubbleMineLbl);
            bubbleMine.style.display = DisplayStyle.None;
            matesStrip.Add(bubbleMine);
            // the emote reaction bubbles, one per side
            emoteBubbleMate = BuildEmoteBubble("mate", out emoteBubbleImgMate, out emoteLvlMate);
            matesStrip.Add(emoteBubbleMate);
            emoteBubbleMine = BuildEmoteBubble("mine", out emoteBubbleImgMine, out emoteLvlMine);
            matesStrip.Add(emoteBubbleMine);
            // The whole strip stays hidden until ShowTeamMates.
            matesStrip.style.display = DisplayStyle.None;
            root.Add(matesStrip);
            root.schedule.Execute(ApplySideInsets);   // initial placement once laid out
            // emote picker: 26 emotes, shown at my level
            emotePicker = UITK.E("chud-emote-picker");
            // Emote values 1 to 26 are cast to EmotesConfig.EMOTE; starting at 1 means value 0 is
            // never offered.
            for (int i = 1; i <= 26; i++)
            {
                var em = (EmotesConfig.EMOTE)i;
                var pb = UITK.E("chud-emote-btn");
                var img = UITK.E("chud-emote-btn-img");
                // The level comes from UITK.MyLevel() once at build time, so picker images do not
                // follow later level changes.
                UITK.SetEmote(img, UITK.EmoteLevelSlot(img), em, UITK.MyLevel());
                pb.Add(img);
                // em is declared inside the loop body, so each click handler keeps its own emote;
                // boundMates is read at click time, not at build time.
                UITK.OnClick(pb, () => { FightGame.SendTeamEmote(boundMates, em); ClosePicker(emotePicker); });
                emotePicker.Add(pb);
            }
            emotePicker.style.display = DisplayStyle.None;
            root.Add(emotePicker);
            root.schedule.Execute(ApplySideInsets);   // initial placement once laid out
            // ability toasts — own corner labels
            abilityMine = UITK.L("chud-ability mine", "");
            // Ignoring picking lets taps pass through the ability banners to whatever lies below
            // them.
            abilityMine.pickingMode = PickingMode.Ignore;
            abilityMine.style.display = DisplayStyle.None;
            root.Add(abilityMine);
            abilityOpp = UITK.L("chud-ability opp", "");
            abilityOpp.pickingMode = PickingMode.Ignore;
            abilityOpp.style.display = DisplayStyle.None;
            root.Add(abilityOpp);
        }

        // One emote bubble with its image and level slot; starts hidden.
        VisualElement BuildEmoteBubble(string sideClass, out VisualElement img, out Label lvl)
        {
            // sideClass ("mate" or "mine") becomes a second class on the bubble for side-specific
            // styling.
            var b = UITK.E("chud-emote-bubble " + sideClass);
            img = UITK.E("chud-emote-img");
            lvl = UITK.EmoteLevelSlot(img);
            b.Add(img);
            b.style.display = DisplayStyle.None;
            return b;
        }

        public void ShowTeamMates(TeamMateInBattleUI host, string mateUrl, string oppMateUrl, bool mateIsMe)
        {
            if (!built || matesStrip == null) return;
            // The host is bound before anything is shown, so menu, emote and watch actions reach
            // the current teammate host.
            boundMates = host;
            matesIsMe = mateIsMe;
            matesStrip.style.display = DisplayStyle.Flex;
            // Menu and picker are closed on every show, so a previous open state does not carry
            // over.
            mateMenu.style.display = DisplayStyle.None;
            emotePicker.style.display = DisplayStyle.None;
            // Avatars reload only when the URL changes; an empty URL keeps the image already
            // loaded.
            if (!string.IsNullOrEmpty(mateUrl) && lastMateUrl != mateUrl) { lastMateUrl = mateUrl; LoadRemote(mateUrl, mateChip); }
            if (!string.IsNullOrEmpty(oppMateUrl) && lastOppMateUrl != oppMateUrl) { lastOppMateUrl = oppMateUrl; LoadRemote(oppMateUrl, oppMateChip); }
            // help request hidden when the mate is me; watch for either
            mateHelpBtn.style.display = mateIsMe ? DisplayStyle.None : DisplayStyle.Flex;
            mateWatchBtn.text = mateIsMe ? T._("Watch my fight") : T._("Watch mate's fight");
        }

        public void HideTeamMates()
        {
            if (!built || matesStrip == null) return;
            matesStrip.style.display = DisplayStyle.None;
            // The menu is not hidden here, but ShowTeamMates hides it again on the next show.
            emotePicker.style.display = DisplayStyle.None;
            // Unbinding turns the menu's help and watch actions into no-ops until the next
            // ShowTeamMates.
            boundMates = null;
        }

        public void ShowTeamHelpBubble(bool onMateSide, string text)
        {
            if (!built || matesStrip == null) return;
            (onMateSide ? bubbleMateLbl : bubbleMineLbl).text = text;
            var b = onMateSide ? bubbleMate : bubbleMine;
            // Same pop-then-timed-hide pattern as the emote and ability bubbles.
            PopBubble(b);
            (onMateSide ? bubbleMateHide : bubbleMineHide)?.Pause();
            var t = UITK.Once(b, () => b.style.display = DisplayStyle.None, 2400);
            if (onMateSide) bubbleMateHide = t; else bubbleMineHide = t;
        }

        public void ShowTeamEmoteBubble(bool mineSide, EmotesConfig.EMOTE emote, int senderLevel)
        {
            if (!built || matesStrip == null) return;
            // The emote is drawn at the sender's level, unlike the picker, which uses my own
            // level.
            UITK.SetEmote(mineSide ? emoteBubbleImgMine : emoteBubbleImgMate, mineSide ? emoteLvlMine : emoteLvlMate, emote, senderLevel);
            var b = mineSide ? emoteBubbleMine : emoteBubbleMate;
            PopBubble(b);
            (mineSide ? emoteMineHide : emoteMateHide)?.Pause();
            var t = UITK.Once(b, () => b.style.display = DisplayStyle.None, 2400);
            if (mineSide) emoteMineHide = t; else emoteMateHide = t;
        }

        // The ability banner of a side's corner; the stats change 2 s after it appears.
        public void ShowTeamAbilityText(bool isPlayer, string text)
        {
            // The guard checks only abilityMine; both banners are created together in
            // BuildTeamMates.
            if (!built || abilityMine == null) return;
            var l = isPlayer ? abilityMine : abilityOpp;
            l.text = text;
            PopBubble(l);
            (isPlayer ? abilityMineHide : abilityOppHide)?.Pause();
            var t = UITK.Once(l, () => l.style.display = DisplayStyle.None, 2400);
            if (isPlayer) abilityMineHide = t; else abilityOppHide = t;
        }

        void ToggleMateMenu()
        {
            if (mateMenu == null) return;
            // Compares the inline display style; the build sets it to None, so the first tap opens
            // the menu.
            mateMenu.style.display = mateMenu.style.display == DisplayStyle.Flex ? DisplayStyle.None : DisplayStyle.Flex;
        }

        void HideMateMenu()
        {
            if (mateMenu != null) mateMenu.style.display = DisplayStyle.None;
        }

        void ToggleEmotePicker()
        {
            if (emotePicker == null) return;
            // Whether this call opens or closes is read from the picker's current inline display
            // style.
            bool opening = emotePicker.style.display != DisplayStyle.Flex;
            // no opening while the team emote is on cooldown
            if (opening && boundMates != null && boundMates.TeamEmotesUI != null && boundMates.TeamEmotesUI.IsEmoteOnCooldown) return;
            // The cooldown only blocks opening; closing always goes through, and without a bound
            // host no cooldown is checked.
            if (opening) OpenPicker(emotePicker); else ClosePicker(emotePicker);
            // The mate menu is hidden whether the picker opened or closed.
            HideMateMenu();
        }

        // ---- Battle-tip box — centered over the POV, above the cards ----
        void BuildTipBox()
        {
            // scrim (tap outside = close), panel, close X, title + its line, three step rows, FURY, SEND TIP
            tipScrim = UITK.E("chud-pb-scrim");
            // Scrim and panel start hidden and are shown together by ShowTipBox; a tap on the
            // scrim asks the bound tip host to hide.
            tipScrim.style.display = DisplayStyle.None;
            UITK.OnClick(tipScrim, () => boundTip?.Hide());
            root.Add(tipScrim);

            tipPanel = UITK.E("chud-pb chud-tip");
            // the box sits above the scrim — never let a press inside it reach the close scrim behind it
            tipPanel.RegisterCallback<PointerDownEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
            tipPanel.RegisterCallback<PointerUpEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
            tipPanel.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);

            var hd = UITK.E("chud-pb-hd");
            var tx = UITK.E(null);
            tx.Add(UITK.L("chud-pb-title", T._("Send a tip")));
            tx.Add(UITK.L("chud-pb-clan", T._("Suggest a play to your teammate")));
            hd.Add(tx);
            // The close button goes through the bound host as well, so the host decides how the
            // box is dismissed.
            hd.Add(UITK.Btn("chud-xbtn", "\uF00D", () => boundTip?.Hide()));
            tipPanel.Add(hd);

            var body = UITK.E("chud-pb-body");
            // Each row's arrows only forward to the bound host; the value labels are written by
            // RefreshTipBox, not here.
            body.Add(BuildTipRow(T._("Card"), out tipCardVal, () => boundTip?.OnPreviousCard(), () => boundTip?.OnNextCard()));
            body.Add(BuildTipRow(T._("Pillz"), out tipPillzVal, () => boundTip?.OnPreviousPillz(), () => boundTip?.OnNextPillz()));
            body.Add(BuildTipRow(T._("Round"), out tipRoundVal, () => boundTip?.OnPreviousRound(), () => boundTip?.OnNextRound()));
            tipFuryRow = UITK.E("chud-fury");
            tipFuryRow.style.marginTop = LIFE_SEQ_MAX_HOLD;
            tipFuryBox = UITK.L("chud-fury-box fa", "");
            tipFuryRow.Add(tipFuryBox);
            tipFuryRow.Add(UITK.L("chud-fury-lbl", "FURY"));
            // The whole FURY row is the toggle target, not only its box.
            UITK.OnClick(tipFuryRow, () => boundTip?.OnFuryOnOff());
            body.Add(tipFuryRow);
            body.Add(UITK.Btn("chud-gbtn", T._("SEND TIP"), () => boundTip?.OnSendTip()));
            tipPanel.Add(body);

            tipPanel.style.display = DisplayStyle.None;
            root.Add(tipPanel);
        }

        /// <summary>
        /// Layout is label, previous button, value label, next button; the next button also gets
        /// the "plus" class.
        /// </summary>
        VisualElement BuildTipRow(string label, out Label val, Action onPrev, Action onNext)
        {
            var r = UITK.E("chud-pb-row");
            r.Add(UITK.L("chud-tip-lbl", label));
            r.Add(UITK.Btn("chud-step", "\uF048", onPrev));
            val = UITK.L("chud-tip-val", "");
            r.Add(val);
            r.Add(UITK.Btn("chud-step plus", "\uF04B", onNext));
            return r;
        }

        public void ShowTipBox(TeamBattleTipUI box)
        {
            if (!built || tipPanel == null) return;
            // Binding and showing only; the row values stay as they were until RefreshTipBox fills
            // them.
            boundTip = box;
            tipPanel.style.display = DisplayStyle.Flex;
            tipScrim.style.display = DisplayStyle.Flex;
        }

        public void RefreshTipBox(string cardName, int pillz, int round, bool fury)
        {
            // Refreshes are ignored while the box is hidden, so RefreshTipBox has to follow
            // ShowTipBox to have any effect.
            if (!built || tipPanel == null || tipPanel.style.display == DisplayStyle.None) return;
            tipCardVal.text = cardName;
            tipPillzVal.text = pillz.ToString();
            tipRoundVal.text = round.ToString();
            // The "on" class on the row follows the fury flag, with the box label set to match.
            tipFuryRow.EnableInClassList("on", fury);
            tipFuryBox.text = fury ? "" : "";
        }

        public void HideTipBox()
        {
            if (!built || tipPanel == null) return;
            tipPanel.style.display = DisplayStyle.None;
            tipScrim.style.display = DisplayStyle.None;
            // Unbinding makes later scrim, close and step clicks no-ops until the next ShowTipBox.
            boundTip = null;
        }
    }
}
