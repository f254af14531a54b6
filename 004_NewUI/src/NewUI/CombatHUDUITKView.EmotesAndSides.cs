/*
 * Drives the combat HUD's per-side widgets and transient effects on a UI Toolkit root: the solo
 * emote picker and emote and pillz bubbles beside each photo, the name, club, flag, frame and life
 * and pillz numbers of each side, floating texts, flying dots and the turn banner. Tick is the
 * hub: it shows or hides the whole root from battle, result and wait state, then refreshes both
 * sides from the current battle. Most builders are lazy and guarded by a null field, and the
 * public entry points return early until the HUD is built, so callers may fire effects at any
 * time. OnDestroy undoes the global side effects: time scale, the legacy buttons mask, event
 * subscriptions and registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Builds the picker once and keeps it hidden; later calls return at the null check. Each
        /// button's lambda captures its own loop-local emote, so button 5 sends emote 5 and not the
        /// final loop value.
        /// </summary>
        void EnsureSoloPicker()
        {
            if (soloEmotePicker != null) return;
            soloEmotePicker = UITK.E("chud-emote-picker solo");
            for (int i = 1; i <= 26; i++)
            {
                EmotesConfig.EMOTE emote = (EmotesConfig.EMOTE)i;
                var wrap = UITK.E("chud-emote-btn");
                var img = UITK.E("chud-emote-btn-img");
                UITK.SetEmote(img, UITK.EmoteLevelSlot(img), emote, UITK.MyLevel());
                wrap.Add(img);
                UITK.OnClick(wrap, () => { PlayerEmotesUI()?.SendEmote(emote); ClosePicker(soloEmotePicker); });
                soloEmotePicker.Add(wrap);
            }
            var tail = UITK.E("chud-emote-tail");
            // The decorative tail ignores picking so it never swallows a click meant for a button
            // beside it.
            tail.pickingMode = PickingMode.Ignore;
            soloEmotePicker.Add(tail);
            soloEmotePicker.style.display = DisplayStyle.None;
            root.Add(soloEmotePicker);
        }

        // ---- solo emote bubbles + pillz announcements ---
        void EnsureSoloBubbles()
        {
            // soloBubbleMine acts as the flag for the whole set: the two emote bubbles and both
            // pillz bubbles are created together, so HideSoloEmote and ShowSoloEmote can read any
            // of them once this one exists.
            if (soloBubbleMine != null) return;
            soloBubbleMine = BuildEmoteBubble("solo-mine", out soloImgMine, out soloLvlMine);
            root.Add(soloBubbleMine);
            soloBubbleOpp = BuildEmoteBubble("solo-opp", out soloImgOpp, out soloLvlOpp);
            root.Add(soloBubbleOpp);

            // Pillz announcement bubble: spinning pillz icon, same pill style as the
            // emote bubbles.
            soloPillzMine = UITK.E("chud-emote-bubble solo-mine pillz");
            soloPillzSpinMine = UITK.E("chud-emote-img");
            if (PillzFullIcon != null) soloPillzSpinMine.style.backgroundImage = new StyleBackground(PillzFullIcon);
            soloPillzMine.Add(soloPillzSpinMine);
            soloPillzMine.style.display = DisplayStyle.None;
            root.Add(soloPillzMine);

            soloPillzOpp = UITK.E("chud-emote-bubble solo-opp pillz");
            soloPillzSpinOpp = UITK.E("chud-emote-img");
            if (PillzFullIcon != null) soloPillzSpinOpp.style.backgroundImage = new StyleBackground(PillzFullIcon);
            soloPillzOpp.Add(soloPillzSpinOpp);
            soloPillzOpp.style.display = DisplayStyle.None;
            root.Add(soloPillzOpp);

            // Insets depend on laid-out bounds, so they are applied on the scheduler rather than
            // straight after the elements are added.
            root.schedule.Execute(ApplySideInsets);
        }

        // bouncy pop-in
        void PopBubble(VisualElement bubble)
        {
            // Starts from scale 0 and drives the scale through the curve for KO_TIME_BACK_MS; at t
            // = 1, u = 0, so the bubble always settles at scale 1.
            if (bubble == null) return;
            bubble.style.display = DisplayStyle.Flex;
            bubble.style.opacity = 1;
            bubble.style.scale = new StyleScale(new Scale(new Vector3(0f, 0f, 1)));
            bubble.experimental.animation.Start(0f, 1f, KO_TIME_BACK_MS, (e, t) =>
            {
                float u = t - 1f;
                float s = 1f + u * u * (2.7f * u + VolleyWidth);
                e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1)));
            });
        }

        /// <summary>Shows or hides the pillz announcement (spinning pillz icon) beside a
        /// player's photo. A call before the HUD is built is stashed for later.</summary>
        public void SetSoloPillz(bool mine, bool show)
        {
            // Before the build the requested state is only recorded per side and nothing is
            // created; a later call with show false overwrites an earlier true.
            if (!built || root == null)
            {
                if (mine) pendingSoloPillzMine = show; else pendingSoloPillzOpp = show;
                return;
            }
            EnsureSoloBubbles();
            var el = mine ? soloPillzMine : soloPillzOpp;
            // wasShown is read before display changes so that a repeated show neither restarts the
            // spin nor starts a second spin chain on the same icon.
            bool wasShown = el.style.display != DisplayStyle.None;
            if (show) PlaceSoloBubble(el, mine);   // re-anchor at the moment it appears
            el.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show && !wasShown)
                SpinSoloPillz(mine);               // start spinning when it first appears
        }

        /// <summary>
        /// Spins one full turn per second and re-calls itself on completion, so the loop continues
        /// only while the icon is attached to a panel and its bubble is displayed; hiding the
        /// bubble ends the chain at the next completion.
        /// </summary>
        void SpinSoloPillz(bool mine)
        {
            var icon = mine ? soloPillzSpinMine : soloPillzSpinOpp;
            var owner = mine ? soloPillzMine : soloPillzOpp;
            if (icon == null || icon.panel == null) return;
            if (owner == null || owner.style.display == DisplayStyle.None) return;
            icon.experimental.animation.Start(0f, 360f, 1000, (e, v) =>
                e.style.rotate = new StyleRotate(new Rotate(new Angle(v)))
            ).OnCompleted(() => SpinSoloPillz(mine));
        }

        // the bubble is anchored to the emoter's photo (my photo = bottom-left,
        // opponent photo = top-right, mirrored).
        void PlaceSoloBubble(VisualElement bubble, bool mine)
        {
            // Positions come from worldBound, so the avatar must be laid out; if it is not, the
            // bubble keeps its previous position.
            var side = mine ? player : opponent;
            if (side == null || side.avatar == null || side.avatar.panel == null) return;
            var av  = side.avatar.worldBound;
            var rt  = root.worldBound;
            // Zeroing translate removes any offset from styles, so left, right, top and bottom
            // alone set the position.
            bubble.style.translate = new StyleTranslate(new Translate(0, 0));
            if (mine)
            {
                bubble.style.left = StyleKeyword.Auto;
                bubble.style.top = StyleKeyword.Auto;
                // Right and bottom are measured from the root's far edges. Example: root yMax 800
                // and avatar top 700 give bottom 108, which puts the bubble 8 px above the photo;
                // right is at least 8 px in from the edge.
                bubble.style.right = Mathf.Max(8f, rt.xMax - av.xMax);
                bubble.style.bottom = rt.yMax - av.yMin + 8f;
            }
            else
            {
                bubble.style.right = StyleKeyword.Auto;
                bubble.style.bottom = StyleKeyword.Auto;
                // Mirror case: left is at least 8 px, and top is the avatar's bottom plus 8, which
                // puts the bubble just below the opponent's photo.
                bubble.style.left = Mathf.Max(8f, av.xMin - rt.xMin);
                bubble.style.top = av.yMax - rt.yMin + 8f;
            }
        }

        public void ShowSoloEmote(bool mine, EmotesConfig.EMOTE emote, int senderLevel)
        {
            // Unlike SetSoloPillz, an emote that arrives before the build is dropped, not stored.
            if (!built || root == null) return;
            EnsureSoloBubbles();
            var el = mine ? soloBubbleMine : soloBubbleOpp;
            UITK.SetEmote(mine ? soloImgMine : soloImgOpp, mine ? soloLvlMine : soloLvlOpp, emote, senderLevel);
            // The emote takes the pillz announcement's place beside the photo.
            (mine ? soloPillzMine : soloPillzOpp).style.display = DisplayStyle.None;
            PlaceSoloBubble(el, mine);
            PopBubble(el);
            (mine ? soloMineHide : soloOppHide)?.Pause();
            var t = UITK.Once(el, () => HideSoloEmote(mine), 2400);
            if (mine) soloMineHide = t; else soloOppHide = t;
        }

        public void HideSoloEmote(bool mine)
        {
            if (soloBubbleMine == null) return;     // never built (no emote yet)
            var el = mine ? soloBubbleMine : soloBubbleOpp;
            // The bubble animates closed and only then has display set to None; the pillz bubble
            // of the same side is hidden at once.
            PopClose(el, () => el.style.display = DisplayStyle.None, null);
            (mine ? soloPillzMine : soloPillzOpp).style.display = DisplayStyle.None;
        }
        void RefreshMuteIcon()
        {
            if (oppMuteIco == null) return;
            var em = OpponentEmotesUI();
            var d = (em != null && em.IsMuted) ? DisplayStyle.Flex : DisplayStyle.None;
            // Style is written only when the state differs, which avoids extra style invalidation
            // when this runs on every Tick.
            if (oppMuteIco.style.display != d) oppMuteIco.style.display = d;
        }

        void Tick()
        {
            if (!built) return;
            TickSafeArea();
            var b = FightGame.CurrentBattle;
            bool battle = b != null && b.Player != null && b.Opponent != null;

            // the result panel is up
            bool results = resultPanel != null && resultPanel.style.display != DisplayStyle.None;
            // the waiting panel is up
            bool waiting = waitPanel != null && waitPanel.style.display != DisplayStyle.None;
            // The HUD stays visible while the result or wait panel is open even with no battle,
            // but the per-side refresh below needs a battle with both players.
            bool shown = Enabled && (battle || results || waiting);
            // The display flip and the legacy buttons mask change only on a transition, so the
            // CanvasGroup is not rewritten on every Tick.
            if (shown != rootShown)
            {
                root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                if (centerWorldQuad != null && !shown)
                    centerWorldQuad.enabled = false;
                rootShown = shown;
                MaskLegacySettingsButtons(shown);
            }
            if (!shown || !battle) return;
            SyncCenterWorld();
            TickLifeSeqWatchdog();
            // a fresh battle resets the name-fit latch
            if (b != identFlatBattle) { identFlatBattle = b; identFlatLatched = false; }
            FitIdentToBoard(opponent, false);
            FitIdentToBoard(player, true);
            UpdateSide(player, b.Player);
            UpdateSide(opponent, b.Opponent);
            // A small result left up from an earlier state is hidden once the battle has no
            // result.
            if (smallResultShown && b.Result == null) HideSmallResult();
            if (chatBtn != null)
            {
                var d = MessagingView.InClub ? DisplayStyle.Flex : DisplayStyle.None;
                if (chatBtn.style.display != d) chatBtn.style.display = d;
            }
            if (chatBadge != null)
            {
                var dd = FightGame.ClubChatHasNew ? DisplayStyle.Flex : DisplayStyle.None;
                if (chatBadge.style.display != dd) chatBadge.style.display = dd;
            }
            RefreshMuteIcon();
        }

        // ---- in-game stuff we don't own: hide + restore ----
        void MaskLegacySettingsButtons(bool mask)
        {
            // With no legacy object nothing is masked or restored. The CanvasGroup is kept in
            // settingsBtnsMask after the first mask, so unmasking reuses it; unmasking before any
            // mask changes nothing.
            var go = FightGame.LegacySettingsButtons;
            if (go == null) return;
            if (mask && settingsBtnsMask == null)
            {
                // Reuse an existing CanvasGroup instead of stacking a second.
                settingsBtnsMask = go.GetComponent<CanvasGroup>();
                if (settingsBtnsMask == null)
                    settingsBtnsMask = go.AddComponent<CanvasGroup>();
            }
            if (settingsBtnsMask != null)
            {
                // Alpha 0 alone would still let the hidden buttons take clicks, so raycasts and
                // interaction are switched off together with visibility.
                settingsBtnsMask.alpha = mask ? 0f : 1f;
                settingsBtnsMask.blocksRaycasts = !mask;
                settingsBtnsMask.interactable = !mask;
            }
        }

        void OnDestroy()
        {
            // Time scale is reset only when it is below 1, which undoes any slow motion left
            // running if the HUD is destroyed mid-effect.
            if (Time.timeScale < 1f) Time.timeScale = 1f;
            koBoomerang?.Finish();
            MaskLegacySettingsButtons(false);
            SetLegacyZoomScrimRaycast(true);
            UnregisterCombatShortcuts();
            UITK.OnCompactChanged -= OnCompactChanged;
            FightGame.GGReceived -= OnGGReceived;
            DestroyPillzboxFury();
            DestroyCenterWorld();
            ultraFinisher?.Finish();
            if (hudPresenter != null)
            {
                hudPresenter.Changed -= OnHudChanged;
                hudPresenter.Dispose();
            }
            if (Instance == this) Instance = null;
            FightHud.Unregister(this);

            // Called last, after this instance is unregistered and Instance is cleared.
            FightGame.RefreshMatchmakingHost();
        }

        // ---------------------------------------------------------------- compact mode
        void OnCompactChanged()
        {
            if (!built || root == null) return;
            // The same class is toggled on the world-space center root so both trees switch scale
            // together.
            root.EnableInClassList("chud--compact", UITK.IsCompact);
            if (centerWorldRoot != null)   // same scale story as the screen HUD above
                centerWorldRoot.EnableInClassList("chud--compact", UITK.IsCompact);
        }

        /// <summary>Desktop chrome: an extra landscape shrink and the compact toggle.</summary>
        void MountDesktopChrome()
        {
            UITK.ApplyLandscapeUIShrink(document, 1.2f);
            if (UITK.IsCompact) root.AddToClassList("chud--compact");
            // Removing before adding keeps exactly one subscription even if the chrome is mounted
            // more than once.
            UITK.OnCompactChanged -= OnCompactChanged;
            UITK.OnCompactChanged += OnCompactChanged;
        }

        void UnmountDesktopChrome() { UITK.OnCompactChanged -= OnCompactChanged; }

        // ----------------------------------------------------------------- sides

        static string MetaKey(Player p)
        {
            // The key changes when country, NPC state or club name changes, and that is what
            // triggers the rebuild of the club line and flag in UpdateSide. A null player gives an
            // empty key.
            return p == null ? "" : p.Country + "|" + p.IsNPC + "|" + (p.Club != null ? p.Club.Name : "");
        }

        void UpdateSide(SideHUD s, PlayerInBattle p)
        {
            // Each field is written only when it differs from the last value stored on the
            // SideHUD, so a steady battle does no UI work here.
            if (s.nameLbl.text != p.Name) s.nameLbl.text = p.Name;

            // Club line above the name — rebuilt only when the player changes, and
            // hidden for club-less players.
            string mk = MetaKey(p);
            if (s.lastMetaKey != mk)
            {
                s.lastMetaKey = mk;
                // The club label is recreated, not edited, and appended at the end of idcol; the
                // old one is removed first so no duplicates pile up.
                if (s.meta != null) s.meta.RemoveFromHierarchy();
                string club = p.Club != null ? p.Club.Name : null;
                s.meta = UITK.L("chud-club", club ?? "");
                s.meta.style.display = string.IsNullOrEmpty(club) ? DisplayStyle.None : DisplayStyle.Flex;
                s.idcol.Add(s.meta);
                s.idcol.EnableInClassList("solo", string.IsNullOrEmpty(club));

                var oldFlag = s.avatar.Q(null, "chud-av-flag");
                if (oldFlag != null) oldFlag.RemoveFromHierarchy();
                // NPCs and players without a country get no flag; any old flag was already removed
                // above.
                if (!p.IsNPC && !string.IsNullOrEmpty(p.Country))
                {
                    var flag = UITK.Flag(p.Country, "chud-av-flag");
                    flag.pickingMode = PickingMode.Ignore;
                    s.avatar.Add(flag);   // stacks over the photo
                }
            }

            // An empty URL leaves the photo that is already loaded in place instead of clearing
            // it.
            if (!string.IsNullOrEmpty(p.PictureURL) && s.lastAvatarUrl != p.PictureURL)
            {
                s.lastAvatarUrl = p.PictureURL;
                LoadRemote(p.PictureURL, s.avatar);
            }

            if (!string.Equals(s.lastAvatarFrameRaw, p.AvatarFrame))
            {
                s.lastAvatarFrameRaw = p.AvatarFrame;
                s.lastAvatarFrame = (p.AvatarFrame ?? "").ToLowerInvariant();
                // The old frame element is removed before ApplyAvatarFrame adds the new one, then
                // found again by the av-frame class so the next change can remove it.
                if (s.avFrame != null) s.avatar.Remove(s.avFrame);
                UITK.ApplyAvatarFrame(s.avatar, p);
                s.avFrame = s.avatar.Q(null, "av-frame");
                var flagFrame = s.avatar.Q(null, "chud-av-flag");     // keep the flag
                if (flagFrame != null) flagFrame.BringToFront();      // on top
            }

            if (s.lastCertLevel != p.CertificationLevel)
            {
                s.lastCertLevel = p.CertificationLevel;
                s.lastCertUrl = "Certifications/" + p.CertificationLevel;
                UITK.SetAvatarCert(s.avatar, p);
                var flagCert = s.avatar.Q(null, "chud-av-flag");      // keep the flag
                if (flagCert != null) flagCert.BringToFront();        // on top
            }

            // ---- lives / pillz numbers + bar ----------------------
            int life = LifeDisplayFor(s, p);
            // BaseLife is clamped to at least 1 so the percentage below never divides by zero.
            int baseLife = Mathf.Max(1, p.BaseLife);
            if (life != s.lastLife || baseLife != s.lastBaseLife)
            {
                // int.MinValue marks a side never drawn yet: the first fill sets numbers without a
                // bump, and the hurt effect plays only when the player's own life drops.
                if (life != s.lastLife && s.lastLife != int.MinValue && !LifeSeqSilent)
                {
                    Bump(s.lifeLbl);
                    if (s == player && life < s.lastLife) FxHurt();
                }
                s.lastLife = life;
                s.lastBaseLife = baseLife;
                // Example: life 30 of base 120 gives 25 %; a life above base is clamped to 100 %
                // while the label still shows the real number.
                float pct = Mathf.Clamp01((float)life / baseLife) * 100f;
                s.lifeFill.style.width = Length.Percent(pct);
                s.lifeTrail.style.width = Length.Percent(pct);
                s.lifeLbl.text = life.ToString();
            }

            int pillz = PillzDisplayFor(s, p);
            if (pillz != s.lastPillz)
            {
                if (s.lastPillz != int.MinValue && !LifeSeqSilent) Bump(s.pillzLbl);
                s.lastPillz = pillz;
                s.pillzLbl.text = pillz.ToString();
            }
        }

        // Chips pulse up to +12% over 500 ms.
        static void ChipPulse(VisualElement ve)
        {
            ve.experimental.animation.Start(0f, 1f, 500, (e, t) =>
            {
                // The sine is 0 at both ends and peaks at t = 0.5, so the scale goes 1 → 1.12 → 1
                // over the 500 ms.
                float s = 1f + 0.12f * Mathf.Sin(t * Mathf.PI);
                e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1)));
            });
        }

        void Bump(VisualElement ve)
        {
            // The class is removed, re-added on a 0 ms schedule, then removed after 220 ms; the
            // extra step lets a bump that comes during a running one restart its transition.
            ve.RemoveFromClassList("bump");
            UITK.Once(ve, () => ve.AddToClassList("bump"), 0);
            UITK.Once(ve, () => ve.RemoveFromClassList("bump"), 220);
        }

        void LoadRemote(string url, VisualElement ve)
        {
            UITK.LoadRemote(url, ve);
        }

        Camera FightCam => Camera.main;
        Camera UiCam => FightGame.UiCam;

        // ============================================================= world-anchored text

        public void ShowWorldText(string text, Vector3 worldPos, FightFXsUI.TEXT_COLOR color,
                                  bool goUp, float scale)
        {
            if (!built || root == null) return;
            // If the world point can't be mapped onto the panel, the text is skipped.
            if (!WorldAnchor.WorldToPanel(FightCam, worldPos, root, out Vector2 p)) return;
            SpawnFloatText(p, text, color, goUp, scale);
        }

        public void ShowCounterText(string text, bool isPlayer, bool isLife,
                                    FightFXsUI.TEXT_COLOR color, bool goUp, float scale)
        {
            if (!built || root == null) return;
            var s = isPlayer ? player : opponent;
            var lbl = isLife ? (s != null ? s.lifeLbl : null) : (s != null ? s.pillzLbl : null);
            if (lbl == null) return;
            // The text starts from the centre of the life or pillz label in panel space.
            SpawnFloatText(lbl.worldBound.center, text, color, goUp, scale);
            Bump(lbl);  // the pill number inflates while the tween climbs
        }

        public void ShowUIText(string text, Vector3 uiCamWorldPos, FightFXsUI.TEXT_COLOR color,
                               bool goUp, float scale)
        {
            if (!built || root == null) return;
            if (!WorldAnchor.WorldToPanel(UiCam, uiCamWorldPos, root, out Vector2 p)) return;
            SpawnFloatText(p, text, color, goUp, scale);
        }

        /// <summary>World point in front of the side's life bar, or a fallback point if
        /// the bar isn't laid out.</summary>
        public Vector3 LifeBarWorld3D(bool isPlayer)
        {
            var cam = FightCam;
            var bar = (isPlayer ? player : opponent)?.lifebar;
            // With no camera, bar or panel the fixed fallback point is returned, so callers always
            // get a usable position.
            if (cam == null || bar == null || bar.panel == null) return new Vector3(0f, 0f, 20f);
            var root = bar.panel.visualTree;
            if (root.layout.width <= 0f || root.layout.height <= 0f) return new Vector3(0f, 0f, 20f);
            Vector2 c = bar.worldBound.center;
            // Panel y grows downward and viewport y upward, so y is flipped. Example: a bar centre
            // at (200, 100) in an 800 × 400 root gives viewport (0.25, 0.75) at depth 8.
            return cam.ViewportToWorldPoint(new Vector3(c.x / root.layout.width,
                                                        1f - (c.y / root.layout.height), 8f));
        }

        /// <summary>One-second xantiax flash on the side's life fill.</summary>
        public void XantiaxFlash(bool isPlayer)
        {
            if (!built) return;
            var s = isPlayer ? player : opponent;
            var fill = s != null ? s.lifeFill : null;
            if (fill == null) return;
            fill.AddToClassList("xantiax");
            UITK.Once(fill, () => fill.RemoveFromClassList("xantiax"), 1000);
        }

        void SpawnFloatText(Vector2 panelPos, string text, FightFXsUI.TEXT_COLOR color, bool goUp, float scale)
        {
            var lbl = UITK.L("chud-fx " + ColorClass(color), text);
            lbl.pickingMode = PickingMode.Ignore;
            lbl.style.position = Position.Absolute;
            lbl.style.translate = FxCenter;
            lbl.style.left = panelPos.x;
            lbl.style.top = panelPos.y;
            // Size is 8 × scale, with scale floored at 0.5 and the result kept between 10 and 40:
            // scale 1 gives 10, scale 3 gives 24, scale 6 gives 40.
            lbl.style.fontSize = Mathf.Clamp(8f * Mathf.Max(0.5f, scale), 10f, 40f);
            root.Add(lbl);
            float startTop = panelPos.y;
            // The label moves 46 px up or down with OutQuad easing, while opacity fades as 1 − t²,
            // so it stays readable for most of the trip and is removed from the tree at the end.
            float dist = goUp ? -46f : 46f;
            lbl.experimental.animation.Start(0f, 1f, 900, (e, t) =>
            {
                e.style.top = startTop + dist * t;
                e.style.opacity = 1f - t * t;
            }).Ease(UnityEngine.UIElements.Experimental.Easing.OutQuad)
              .OnCompleted(() => lbl.RemoveFromHierarchy());
        }

        static string ColorClass(FightFXsUI.TEXT_COLOR c)
        {
            switch (c)
            {
                case FightFXsUI.TEXT_COLOR.DEC: return "dec";
                case FightFXsUI.TEXT_COLOR.INC: return "inc";
                case FightFXsUI.TEXT_COLOR.HIT: return "hit";
                case FightFXsUI.TEXT_COLOR.POISON: return "poison";
                case FightFXsUI.TEXT_COLOR.PERFECT: return "perfect";
                // Colors without a case get the normal class.
                default: return "normal";
            }
        }

        // ---------------------------------------------------------------- flights

        public void FlyToLife(Vector3 fromWorld, bool isPlayer, Sprite sprite = null, Action onArrive = null)
        {
            Vector3 f = fromWorld; var s = isPlayer ? player : opponent; var to = s != null ? s.lifePill : null;
            FlyTo(f, to, sprite, onArrive);
        }

        public void FlyToPillz(Vector3 fromWorld, bool isPlayer, Sprite sprite = null, Action onArrive = null)
        {
            Vector3 f = fromWorld; var s = isPlayer ? player : opponent; var to = s != null ? s.pillzLbl : null;
            FlyTo(f, to, sprite, onArrive);
        }

        void FlyTo(Vector3 fromWorld, VisualElement target, Sprite sprite, Action onArrive)
        {
            // When there is nothing to fly to, onArrive still runs at once, so callers that chain
            // work on arrival never stall.
            if (!built || root == null || target == null) { onArrive?.Invoke(); return; }
            var dot = UITK.E("chud-fly");
            if (sprite != null) dot.style.backgroundImage = new StyleBackground(sprite);
            else dot.AddToClassList("dot");
            dot.pickingMode = PickingMode.Ignore;
            root.Add(dot);
            WorldAnchor.FlyTo(dot, fromWorld, target, FightCam, 0.4f, onArrive);
        }

        // Every plate gets the wood skin.
        static void SkinPlates(VisualElement scope)
        {
            // Marks and attaches the skin to every element under scope with the chud-plate class,
            // scope included if it has that class.
            scope.Query(null, "chud-plate").ForEach(e => { e.AddToClassList("ur-skin"); UrSkin.Attach(e); });
        }

        // ------------------------------------------------------ IFightHud: turn sign

        /// <summary>Shows the turn banner for one side; only one side is shown at a time,
        /// idempotent per flag. Hiding clears the banner unless the other side shows it.</summary>
        public void ShowTurnIndicator(bool isPlayer, bool show)
        {
            if (!built) return;
            var s = isPlayer ? player : opponent;
            if (s == null) return;
            var centerAnchor = centerTurnLbl;
            // A call that repeats the side's current flag returns here, so repeated calls don't
            // replay the sound or restart the animation.
            if (centerAnchor == null || s.turnShown == show) return;
            s.turnShown = show;
            if (show)
            {
                string t = isPlayer
                    ? (FightGame.OwnBattle ? T._("Your turn") : T._("Teammate's turn"))
                    : T._("Opponent's turn");
                SetCenterTurn(t, isPlayer);
                FightGame.PlaySFX("turn_unfold");
                turnPulse?.Pause();
                // pop up to 1.2 over 60 % of the time, then settle back to 1
                TurnScaleAnim(650, k => k < 0.6f ? 1.2f * (k / 0.6f) : 1.2f - 0.2f * ((k - 0.6f) / 0.4f));
                // The gentle pulse repeats every 1800 ms; ExecuteLater holds its first run 1500
                // ms, past the 650 ms pop.
                turnPulse = centerAnchor.schedule.Execute(() =>
                    TurnScaleAnim(500, k => 1f + 0.12f * Mathf.Sin(k * Mathf.PI))
                ).Every(1800);
                turnPulse.ExecuteLater(1500);
            }
            else
            {
                var other = isPlayer ? opponent : player;
                // The shared centre banner is cleared only if the other side isn't showing, so
                // hiding one side never erases the other side's banner.
                if (other == null || !other.turnShown)
                {
                    turnPulse?.Pause();
                    TurnScaleStop();
                    SetCenterTurn(null, false);
                }
            }
        }

        void TurnScaleAnim(int ms, Func<float, float> curve)
        {
            if (centerTurnLbl == null) return;
            // Any running scale animation is stopped first so two curves never write scale at
            // once.
            TurnScaleStop();
            var lbl = centerTurnLbl;
            turnScaleAnim = lbl.experimental.animation.Start(0f, 1f, ms, (e, t) =>
            {
                float s = curve(t);
                e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1)));
            }).KeepAlive();
            turnScaleAnim.OnCompleted(() => lbl.style.scale = new StyleScale(new Scale(Vector3.one)));
        }
    }
}
