/*
 * Runs four parts of the combat HUD: a shader-drawn fury flame around the pillzbox panel and its
 * fury button, the KO boomerang effect, keyboard and gamepad shortcuts, and the round-by-round
 * narration banner. The flame needs BuildPillzboxFury first. SetPillzboxFury then starts a
 * per-frame scheduled tick that eases a shared level toward on or off, blits the material into two
 * render textures and shows them as element backgrounds. The tick pauses itself once the flame has
 * burnt out or the panel is hidden. The KO boomerang wraps a card's logo, its transform and HUD
 * callbacks into a request for KOBoomerang, and records hit avatars so their opacity can be
 * restored later. Shortcuts are registered with FightGame and kept in combatKeys so they can be
 * unregistered together.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Returns before creating anything when the material or pbPanel is missing, so pbFuryAura
        /// stays null and SetPillzboxFury then does nothing.
        /// </summary>
        void BuildPillzboxFury()
        {
            var mat = Resources.Load<Material>("VFX/PillzboxFury");
            if (mat == null || pbPanel == null) return;
            // Each overlay gets its own material copy, because the aura and the button set
            // different mask and disc vectors every frame and a shared material would carry one's
            // values into the other's blit.
            pbAuraMat = new Material(mat);
            pbBtnMat = new Material(mat);

            // Frame aura: lives on the panel itself, padded past its edges.
            pbFuryAura = UITK.E("chud-pbs-fury-aura");
            pbFuryAura.pickingMode = PickingMode.Ignore;
            pbFuryAura.style.position = Position.Absolute;
            // Negative percentages push the aura past both sides of the panel. Top and bottom
            // depend on panel height and are set later in LayoutPillzboxFury.
            pbFuryAura.style.left = Length.Percent(-6f);
            pbFuryAura.style.right = Length.Percent(-6f);
            pbFuryAura.style.visibility = Visibility.Hidden;
            // Index 0 makes it the panel's first child, so it draws beneath the panel's other
            // children.
            pbPanel.Insert(0, pbFuryAura);

            // Button effect: lives in the fury slot right before the button.
            pbFuryBtnFx = UITK.E("chud-pbs-fury-fx");
            pbFuryBtnFx.pickingMode = PickingMode.Ignore;
            pbFuryBtnFx.style.position = Position.Absolute;
            pbFuryBtnFx.style.visibility = Visibility.Hidden;
            // Inserting at the box's index puts the effect before the box in draw order, under the
            // button. If either is missing, the effect is never attached and RenderButton gets no
            // usable layout to draw into.
            if (pbFury != null && pbFuryBox != null)
                pbFury.Insert(pbFury.IndexOf(pbFuryBox), pbFuryBtnFx);
        }

        /// <summary>
        /// A panelH of 1 or less means layout has not happened yet, so the aura keeps its previous
        /// top and bottom. The button effect is a square of side h * PbFxBtnSize, centred
        /// horizontally on the box. It reads the box's inline style values rather than its resolved
        /// layout, so those values must have been set explicitly.
        /// </summary>
        void LayoutPillzboxFury(float panelH)
        {
            if (pbFuryAura != null && panelH > 1f)
            {
                pbFuryAura.style.top = -panelH * PbFxPadTop;
                pbFuryAura.style.bottom = -panelH * 0.04f;
            }
            if (pbFuryBtnFx != null && pbFuryBox != null)
            {
                float w = pbFuryBox.style.width.value.value;
                float h = pbFuryBox.style.height.value.value;
                float s = h * PbFxBtnSize;
                pbFuryBtnFx.style.width = s;
                pbFuryBtnFx.style.height = s;
                pbFuryBtnFx.style.left = pbFuryBox.style.left.value.value + w * 0.5f - s * 0.5f;
                // Places the square's top at the box's vertical middle minus s * PbFxBtnRaise.
                // With a raise of 0.5 the square would be exactly centred; larger values lift it.
                pbFuryBtnFx.style.top = pbFuryBox.style.top.value.value + h * 0.5f - s * PbFxBtnRaise;
            }
        }

        void SetPillzboxFury(bool on, bool overdose)
        {
            if (pbFuryAura == null) return;
            // The burst is stamped only on an off-to-on transition, so repeated calls with on =
            // true do not restart the flash.
            if (on && !pbFxOn) pbFxBurstAt = Time.unscaledTime;
            pbFxOn = on;
            pbFxOverdose = overdose;
            // Turning off keeps the tick running while pbFxLevel is above zero, so the flame fades
            // out instead of vanishing.
            if (on || pbFxLevel > 0f) StartFuryTick();
            // off: keep ticking until the flame has burnt out fully
        }

        /// <summary>
        /// Snaps the flame fully off without a fade. The burst start is pushed into the past and
        /// the overlays are hidden.
        /// </summary>
        void ResetPillzboxFury()
        {
            pbFxOn = false;
            pbFxLevel = 0f;
            pbFxBurstAt = -10f;
            StopFuryTick();
        }

        void StartFuryTick()
        {
            // The scheduled item is created only once. Later starts resume it, so repeated
            // SetPillzboxFury calls never stack several ticks.
            if (pbFxTick != null) { pbFxTick.Resume(); return; }
            // pbPanel is non-null here, because pbFuryAura only exists when BuildPillzboxFury
            // found a panel.
            pbFxTick = pbPanel.schedule.Execute(TickPillzboxFury).Every(0);
        }

        void StopFuryTick()
        {
            // The render textures and materials stay allocated, so a later start reuses them.
            pbFxTick?.Pause();
            if (pbFuryAura != null) pbFuryAura.style.visibility = Visibility.Hidden;
            if (pbFuryBtnFx != null) pbFuryBtnFx.style.visibility = Visibility.Hidden;
        }

        void TickPillzboxFury()
        {
            // A hidden or missing panel ends the effect at once and pauses the tick.
            if (pbPanel == null || pbPanel.style.display == DisplayStyle.None)
            {
                ResetPillzboxFury();
                return;
            }
            float dt = Time.unscaledDeltaTime;
            // Moves at a rate of one full level per 0.25 s. At 60 fps the step is about 0.067, so
            // a full rise takes about 15 frames.
            pbFxLevel = Mathf.MoveTowards(pbFxLevel, pbFxOn ? 1f : 0f, dt / 0.25f);
            if (pbFxLevel <= 0f && !pbFxOn)
            {
                StopFuryTick();
                return;
            }
            // Equals 1 at the moment of turning on and falls linearly to 0 over PbFxBurstSeconds.
            // After squaring, the halfway point gives 0.25.
            float burst = Mathf.Clamp01(1f - (Time.unscaledTime - pbFxBurstAt) / PbFxBurstSeconds);
            burst *= burst; // glow-up: eases off instead of vanishing

            // Overdose switches to the clan palette.
            Color outer = pbFxOverdose ? CfxClanOpp : FxFuryOuter;
            Color mid = pbFxOverdose ? CfxPillz : FxFuryMid;
            Color core = pbFxOverdose ? Color.white : FxFuryCore;
            // x and z carry the fade level and y carries the burst. The same vector goes to both
            // the aura and the button.
            var drive = new Vector4(pbFxLevel, burst, pbFxLevel, 0f);

            RenderAura(drive, outer, mid, core);
            RenderButton(drive, outer, mid, core);
        }

        void RenderAura(Vector4 drive, Color outer, Color mid, Color core)
        {
            // The aura is a child of pbPanel, so ar and the hole rect below share the panel's
            // coordinate space.
            Rect ar = pbFuryAura.layout;
            Rect pr = pbPanel.layout;
            if (!EnsureRT(ref pbAuraRT, ar.width, ar.height, PixelsPerPoint()))
                return;
            // Drawing is skipped until the panel has a real width, because the hole mapping below
            // divides panel positions into the aura rect.
            if (pr.width <= 1f) return; // first layout pass: no math yet

            // Hole = the frame sprite as the mask texture, its rect in the
            // RT mapped from the panel. Frame hidden -> the base panel's
            // sprite and rect are the mask instead.
            Sprite mask = null;
            Rect hole;
            if (pbFrame != null && pbFrame.style.display != DisplayStyle.None)
            {
                mask = pbFrame.style.backgroundImage.value.sprite;
                hole = new Rect(0f, 0f, pr.width, pr.height);
            }
            else
            {
                mask = pbBase != null ? pbBase.style.backgroundImage.value.sprite : null;
                hole = pbBase != null ? pbBase.layout : new Rect();
            }
            // Without a sprite to cut the hole, nothing is drawn and the last frame stays visible.
            if (mask == null) return;

            // Example: panel 100 wide with the aura 6% past each side gives ar.xMin = -6 and
            // ar.width = 112, so mx1 ≈ 0.054 and mx2 ≈ 0.946.
            float mx1 = (hole.xMin - ar.xMin) / ar.width;
            float mx2 = (hole.xMax - ar.xMin) / ar.width;
            // mask UVs are bottom-up, layout y is top-down: flip here
            // once and every field after this is uv-space bottom-up.
            float my1 = 1f - (hole.yMax - ar.yMin) / ar.height;
            // Example: panel 100 tall with ar.yMin = -20 and ar.height = 124 gives my1 = 1 -
            // 120/124 ≈ 0.032 and my2 = 1 - 20/124 ≈ 0.839.
            float my2 = 1f - (hole.yMin - ar.yMin) / ar.height;

            pbAuraMat.SetTexture(FxMaskId, mask.texture);
            pbAuraMat.SetVector(FxMaskUVId, SpriteUV(mask));
            pbAuraMat.SetVector(FxMaskRectId, new Vector4(mx1, my1, mx2, my2));
            // The aura sends a zero disc vector, while the button sends a disc centre and size.
            // Params carry the aspect ratio, flame amount, time and halo amount.
            pbAuraMat.SetVector(FxDiscId, Vector4.zero);
            pbAuraMat.SetVector(FxParamsId, new Vector4(
                ar.width / ar.height, PbFxAuraFlame, Time.unscaledTime, PbFxAuraHalo));

            Draw(pbAuraMat, pbAuraRT, pbFuryAura, drive, outer, mid, core);
        }

        void RenderButton(Vector4 drive, Color outer, Color mid, Color core)
        {
            if (pbFuryBtnFx == null) return;
            // Unlike the aura, the button draws no mask texture or mask rect.
            Rect br = pbFuryBtnFx.layout;
            // button needs finer pixels than the panel-wide rect
            if (!EnsureRT(ref pbBtnRT, br.width, br.height, PixelsPerPoint() * 2f))
                return;

            // The disc sits at u = 0.5, v = 0.38 in the effect's bottom-up UV space, with
            // PbFxBtnDisc as its size parameter.
            pbBtnMat.SetVector(FxDiscId, new Vector4(0.5f, 0.38f, PbFxBtnDisc, 1f));
            // The extra 3.7 s shifts the button's animation time relative to the aura, which uses
            // the unshifted time.
            pbBtnMat.SetVector(FxParamsId, new Vector4(
                br.width / br.height, PbFxBtnFlame, Time.unscaledTime + 3.7f, 0.1f));

            Draw(pbBtnMat, pbBtnRT, pbFuryBtnFx, drive, outer, mid, core);
        }

        /// <summary>
        /// Sets the drive and palette shared by both overlays, then renders the material over the
        /// whole texture with no source. The background is replaced only when the texture object
        /// changes, so a steady size creates no new Background each frame. MarkDirtyRepaint is
        /// needed because the texture contents change without any style change.
        /// </summary>
        static void Draw(Material m, RenderTexture rt, VisualElement host,
            Vector4 drive, Color outer, Color mid, Color core)
        {
            m.SetVector(FxDriveId, drive);
            m.SetColor(FxOuterId, outer);
            m.SetColor(FxMidId, mid);
            m.SetColor(FxCoreId, core);
            Graphics.Blit(null, rt, m);
            if (host.style.backgroundImage.value.renderTexture != rt)
                host.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
            host.style.visibility = Visibility.Visible;
            host.MarkDirtyRepaint();
        }

        /// <summary>
        /// Converts the sprite's atlas rect to 0..1 UVs. Example: a 128 × 64 rect at (256, 0) in a
        /// 1024 × 512 texture gives (0.25, 0, 0.375, 0.125).
        /// </summary>
        static Vector4 SpriteUV(Sprite sp)
        {
            Rect r = sp.textureRect;
            float tw = sp.texture.width, th = sp.texture.height;
            return new Vector4(r.xMin / tw, r.yMin / th, r.xMax / tw, r.yMax / th);
        }

        /// <summary>
        /// Screen pixels per panel unit. Example: a 1920-pixel screen and a 960-unit-wide panel
        /// give 2. It falls back to 1 before the panel is laid out.
        /// </summary>
        float PixelsPerPoint()
        {
            float panelW = root?.panel != null ? root.panel.visualTree.layout.width : 0f;
            return panelW > 1f ? Screen.width / panelW : 1f;
        }

        // (re)creates the overlay RT at pixelsPerPoint*PbFxPixelShare per axis
        static bool EnsureRT(ref RenderTexture rt, float w, float h, float pixelsPerPoint)
        {
            if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f)
                return false;
            // Example: a width of 300 at 2 pixels per point with a share of 0.5 gives 300 texels.
            // Each axis is clamped between RIBBON_SEG and 2048.
            float s = pixelsPerPoint * PbFxPixelShare;
            int tw = Mathf.Clamp(Mathf.RoundToInt(w * s), RIBBON_SEG, 2048);
            int th = Mathf.Clamp(Mathf.RoundToInt(h * s), RIBBON_SEG, 2048);
            // Matching sizes reuse the texture, so per-frame calls only reallocate when the layout
            // or screen scale changes.
            if (rt != null && rt.width == tw && rt.height == th)
                return true;
            // The old texture is released and destroyed before its replacement is assigned through
            // the ref.
            if (rt != null) { rt.Release(); Destroy(rt); }
            rt = new RenderTexture(tw, th, 0, RenderTextureFormat.ARGB32)
            {
                name = "PillzboxFury",
                filterMode = FilterMode.Bilinear,
            };
            rt.Create();
            return true;
        }

        void DestroyPillzboxFury()
        {
            // Pauses the tick and frees both render textures and both material copies.
            pbFxTick?.Pause();
            if (pbAuraRT != null) { pbAuraRT.Release(); Destroy(pbAuraRT); }
            if (pbBtnRT != null) { pbBtnRT.Release(); Destroy(pbBtnRT); }
            if (pbAuraMat != null) Destroy(pbAuraMat);
            if (pbBtnMat != null) Destroy(pbBtnMat);
        }

        /// <summary>
        /// Loads the settings on first use and caches them. PreviewKOBoomerang replaces the cache
        /// with the settings it previews.
        /// </summary>
        global::KOBoomerangSettings KoSettings =>
            koSettings != null ? koSettings : (koSettings = global::KOBoomerangSettings.LoadOrDefault());

        // The loser's clan logo flies to an avatar and bursts there.
        // Returns the seconds it needs (0 = could not play, the caller
        // resolves immediately).
        public float FxKOBoomerang(SpriteRenderer logo, Sprite art, bool loserIsPlayer, Color[] tint, System.Action onHit)
        {
            // A true loserIsPlayer targets the player's avatar; otherwise the opponent's avatar is
            // targeted.
            var loser = loserIsPlayer ? player : opponent;
            var layer = EnsureFxLayer();
            // On any unmet precondition, onHit runs immediately, so the caller's follow-up happens
            // even without the animation. LogoOnPanel also supplies the logo's on-screen size.
            if (AnimationsOff || layer == null || logo == null || loser?.avatar == null
                || !LogoOnPanel(logo, out _, out float size))
            {
                onHit?.Invoke();
                return 0f;
            }
            var s = KoSettings;
            koBoomerang ??= new KOBoomerang();
            // A rejected Play has already called onHit itself; 0 is returned.
            if (!koBoomerang.Play(BoomerangRequest(layer, logo, art, size, loser.avatar, tint, onHit), s))
                return 0f;
            // LastFxRealtime is stamped only when the effect actually started.
            LastFxRealtime = Time.realtimeSinceStartup;
            return KOBoomerang.TotalSeconds(s);
        }

        /// <summary>
        /// Scans both card rows and picks the logo farthest from its own side's avatar. It plays
        /// with the given settings and no hit callback, and returns false when the layer or a
        /// usable card is missing.
        /// </summary>
        public bool PreviewKOBoomerang(global::KOBoomerangSettings settings)
        {
            var layer = EnsureFxLayer();
            if (layer == null) return false;
            // the card furthest from its side's avatar makes the biggest arc
            global::CardPrefab best = null;
            VisualElement bestAv = null;
            float bestDist = -1f, bestSize = 0f;
            // true selects the opponent's avatar for the row that FightGame.RowCards(true)
            // returns; false selects the player's avatar.
            foreach (bool side in new[] { true, false })
            {
                var sideHud = side ? opponent : player;
                var av = sideHud?.avatar;
                var row = FightGame.RowCards(side);
                // Sides whose avatar has no laid-out width are skipped, because its centre would
                // be meaningless.
                if (av == null || av.worldBound.width < 1f || row == null) continue;
                foreach (var cp in row)
                {
                    if (cp == null || cp.ClanSprite == null || cp.ClanSprite.sprite == null
                        || !cp.gameObject.activeInHierarchy
                        || !LogoOnPanel(cp.ClanSprite, out Vector2 centre, out float sz)) continue;
                    // Both points are compared in the effect layer's local space.
                    float d = Vector2.Distance(centre, layer.WorldToLocal(av.worldBound.center));
                    // The strict comparison keeps the first card found on ties, and the opponent
                    // side is scanned first.
                    if (d <= bestDist) continue;
                    bestDist = d; best = cp; bestAv = av; bestSize = sz;
                }
            }
            if (best == null) return false;
            // The preview settings become the cached settings used by later KO effects as well.
            koSettings = settings;
            koBoomerang ??= new KOBoomerang();
            var card = best.Card;
            var logoArt = card?.Clan != null && global::ClansMng.Instance != null
                ? global::ClansMng.Instance.GetClanSprite(card.Clan, false) : null;
            var req = BoomerangRequest(layer, best.ClanSprite, logoArt, bestSize, bestAv,
                global::ClanTint.For(card?.Clan), null);
            // preview teardown: mend the shattered avatars once the burst
            // has been seen
            req.OnDone = () => layer.schedule.Execute(RestoreShatteredAvatars).StartingIn(600);
            return koBoomerang.Play(req, settings);
        }

        KOBoomerang.Request BoomerangRequest(VisualElement layer, SpriteRenderer logo, Sprite art,
            float size, VisualElement avatar, Color[] tint, System.Action onHit)
        {
            Vector2 last = default;
            // the card root carries the scale
            var cardT = logo.GetComponentInParent<global::CardPrefab>()?.transform;
            // Captures the scale at request time. CardScale multiplies this base, so a factor of 1
            // restores the original size.
            var cardBase = cardT != null ? cardT.localScale : Vector3.one;
            // LogoCenter re-projects the logo on every call and falls back to the last good point
            // once the logo is gone. Shake maps amplitude through amp / 28 clamped to 0.1..0.6, so
            // 14 gives 0.5 and 28 or more gives 0.6; milliseconds become seconds. AvatarShattered
            // records each avatar once for RestoreShatteredAvatars.
            return new KOBoomerang.Request
            {
                Layer = layer,
                Logo = art != null ? art : logo.sprite,
                LogoCenter = () =>
                {
                    // keeps the last known point should the logo be gone
                    if (logo != null && LogoOnPanel(logo, out Vector2 c, out _)) last = c;
                    return last;
                },
                LogoSize = size,
                SetLogoVisible = v => { if (logo != null) logo.enabled = v; },
                Avatar = avatar,
                Tint = tint,
                CardScale = k => { if (cardT != null) cardT.localScale = cardBase * k; },
                Shake = (d, amp, ms) => { if (FightGame.ScreenShake) FightGame.ShakeArena(Mathf.Clamp(amp / 28f, 0.1f, 0.6f), ms / 1000f); },
                PlaySfx = n => { if (global::SoundMng.Instance != null) global::SoundMng.Instance.PlayFightSFX(n); },
                AvatarShattered = av => { if (!shatteredAvatars.Contains(av)) shatteredAvatars.Add(av); },
                OnHit = onHit
            };
        }

        // where a card's clan logo sits on the HUD panel, and its
        // on-screen size there
        bool LogoOnPanel(SpriteRenderer logo, out Vector2 centre, out float size)
        {
            centre = default;
            size = 0f;
            var cam = FightCam;
            // Fails with a zero size when the logo or the fight camera is missing.
            if (logo == null || cam == null) return false;
            var wb = logo.bounds;
            // Uses the largest bounds extent as the logo's radius.
            float r = Mathf.Max(wb.extents.x, Mathf.Max(wb.extents.y, wb.extents.z));
            if (!CardWorldToPanel(wb.center, out centre)) return false;
            // Projects a point one radius along the camera's right axis, so the projected distance
            // is the radius as seen on screen.
            if (!CardWorldToPanel(wb.center + cam.transform.right * r, out Vector2 edge)) return false;
            // Example: an edge 30 units from the centre gives a size of 60. Results are kept
            // within 16..160.
            size = Mathf.Clamp(2f * Vector2.Distance(centre, edge), 16f, 160f);
            return true;
        }

        // whatever the KO pieces left on the avatars must not carry over
        void RestoreShatteredAvatars()
        {
            // Running KO and finisher effects are finished first, so they cannot touch the avatars
            // again after restoration.
            koBoomerang?.Finish();
            ultraFinisher?.Finish();
            foreach (var av in shatteredAvatars)
                if (av != null) av.style.opacity = StyleKeyword.Null;
            shatteredAvatars.Clear();
        }

        void RegisterCombatShortcuts()
        {
            // Registers nothing without a keyboard, including the gamepad bindings.
            if (!FightGame.HasKeyboard) return;
            Bind(KeyCode.L, ToggleBattleLogShortcut);
            // digit keys pick the pill
            for (int i = 0; i <= 9; i++)
            {
                // Key 0 selects pill 10 and keys 1–9 select themselves. p is declared inside the
                // loop because a C# for variable is shared across iterations, and capturing i
                // would make every lambda see the final value.
                int p = i == 0 ? 10 : i; // top row: the key names the pill
                Bind((KeyCode)((int)KeyCode.Alpha0 + i), () => SetPillz(p));
                Bind((KeyCode)((int)KeyCode.Keypad0 + i), () => SetPillz(p));
            }
            Bind(KeyCode.F, ToggleFury);
            Bind(KeyCode.Return, ConfirmShortcut);
            Bind(KeyCode.KeypadEnter, ConfirmShortcut);
            Bind(KeyCode.JoystickButton0, ConfirmShortcut);
            Bind(KeyCode.JoystickButton2, ToggleFury);
            Bind(KeyCode.JoystickButton3, ToggleBattleLogShortcut);
        }

        /// <summary>
        /// Each action is wrapped in a UnityEvent for FightGame's key system. Each
        /// KeyboardActionClass is also kept in combatKeys so UnregisterCombatShortcuts can remove
        /// exactly these.
        /// </summary>
        void Bind(KeyCode key, Action act)
        {
            var unityEvent = new UnityEvent();
            // Unity's overloaded null check turns presses arriving after this component is
            // destroyed into no-ops.
            unityEvent.AddListener(() => { if (this != null) act(); });
            var ka = new KeyboardActionClass(20, key, unityEvent, false);
            FightGame.RegisterKey(ka);
            combatKeys.Add(ka);
        }

        void UnregisterCombatShortcuts()
        {
            // Removes the keys from FightGame before the list is cleared, so registering again
            // does not double up.
            FightGame.UnregisterKeys(combatKeys);
            combatKeys.Clear();
        }

        void ToggleBattleLogShortcut()
        {
            if (IsBattleLogShown()) HideBattleLog();
            else FightGame.OpenBattleLog();
        }

        /// <summary>
        /// Shortcuts that act on the pillzbox require a bound box and a visible panel.
        /// </summary>
        bool PillzboxOpen() => boundBox != null && pbPanel != null && pbPanel.style.display != DisplayStyle.None;

        // digit = pill wanted, stepped down a pill at a time until one
        // engages (engaged slot = slot + 1).
        void SetPillz(int pillz)
        {
            if (!PillzboxOpen()) return;
            // Example: with FreePillzIndex 0, pressing 5 tries slot 4 and stops if pbPrevEngaged
            // reads 5 right after OnSlot. Otherwise it tries slots 3, 2 and so on, down to slot -1
            // for 0 pills.
            for (int want = pillz; want >= 0; want--)
            {
                int slot = SlotOfStake(want);
                boundBox.OnSlot(slot);
                if (pbPrevEngaged == slot + 1) return;
            }
        }

        // pill count -> selection slot. With a free pillzbox
        // (FreePillzIndex > 0) the slot is the pill count itself;
        // otherwise it is one lower.
        static int SlotOfStake(int pillz)
            => FightGame.FreePillzIndex > 0 ? pillz : pillz - 1;

        void ConfirmShortcut()
        {
            // An open pillzbox takes priority over the result screen. Focus is dropped before
            // either acts.
            var rs = IsResultShown;
            bool pb = PillzboxOpen();
            if (pb || rs) DropFocus();
            if (pb) WithZoomCloseBypass(() => boundBox?.OnPlayCard());
            else if (rs)
            {
                // When resTutorialContinue is set, the result screen goes to the menu instead of a
                // new fight.
                if (resTutorialContinue) boundResult?.OnMenu(true);
                else boundResult?.OnFight();
            }
        }

        void DropFocus()
        {
            (root?.panel?.focusController?.focusedElement as VisualElement)?.Blur();
        }

        void ToggleFury()
        {
            // The fury toggle is ignored unless the pillzbox is open.
            if (!PillzboxOpen()) return;
            boundBox.OnFury();
        }

        // The match narration, built on demand and closed by default.
        public void ToggleNarration()
        {
            // Does nothing before the HUD is built. Opening jumps to the newest line and resumes
            // following new lines.
            if (!built) return;
            EnsureNarration();
            narrOpen = !narrOpen;
            if (narrOpen) { narrFollow = true; narrIndex = narrLines.Count - 1; }
            RefreshNarration(false);
            centerLogIcon?.EnableInClassList("on", narrOpen);
        }

        // Adds a narration line, filed under the round it belongs to.
        public void Narrate(string text)
        {
            if (!built || string.IsNullOrEmpty(text)) return;
            EnsureNarration();
            // Lines are filed under the last called round when there is one; otherwise under
            // pbRound, with a minimum of 1.
            int round = lastCalledRound > 0 ? lastCalledRound : Mathf.Max(1, pbRound);
            narrLines.Add(new NarrLine { Round = round, Text = text });
            // While following, the view stays on the newest line. When the user has stepped back,
            // the view keeps its position.
            if (narrFollow) narrIndex = narrLines.Count - 1;
            RefreshNarration(narrFollow);
        }

        void NarrationReset()
        {
            // Back to an empty, closed log that follows new lines.
            narrLines.Clear();
            narrIndex = -1;
            narrFollow = true;
            narrOpen = false;
            centerLogIcon?.RemoveFromClassList("on");
            if (narrBox != null) narrBox.style.display = DisplayStyle.None;
            narrPlace?.Pause();
        }

        // A recast discards a round outright: its narration goes with it.
        void NarrationDropFrom(int round)
        {
            // Example: lines in rounds 1, 1, 2 and 3 dropped from round 2 leave two lines, and the
            // index is clamped to 1. When nothing matches, the view is left untouched.
            if (narrLines.RemoveAll(l => l.Round >= round) == 0) return;
            narrIndex = Mathf.Min(narrIndex, narrLines.Count - 1);
            // An emptied log has an index of -1 and follows the next line again.
            if (narrLines.Count == 0) narrFollow = true;
            RefreshNarration(false);
        }

        void EnsureNarration()
        {
            // The banner is built only once, on first use.
            if (narrBox != null) return;
            narrBox = UITK.E("chud-narr chud-narr--line chud-plate");
            narrBox.pickingMode = PickingMode.Position; // holds the step arrows
            narrPrev = UITK.Btn("chud-narr-arrow fas chud-narr-nav", "", () => StepNarration(-1));
            narrNext = UITK.Btn("chud-narr-arrow fas chud-narr-nav", "", () => StepNarration(+1));
            narrHead = UITK.L("chud-narr-head", "");
            narrText = UITK.L("chud-narr-text", "");
            narrBox.Add(narrPrev);
            narrBox.Add(narrHead);
            narrBox.Add(narrText);
            narrBox.Add(narrNext);
            narrBox.AddToClassList("ur-skin");
            UrSkin.Attach(narrBox);
            narrBox.style.display = DisplayStyle.None;
            // clicking the banner toggles the log; the step arrows keep
            // their own clicks
            narrBox.RegisterCallback<ClickEvent>(e =>
            {
                // Walks up from the clicked element to the banner. A click inside any nav arrow is
                // left to the arrow's own handler.
                for (var el = e.target as VisualElement; el != null && el != narrBox; el = el.parent)
                    if (el.ClassListContains("chud-narr-nav")) return;
                ToggleNarration();
            });
            root.Add(narrBox);
        }

        // From the forfeit button (or the left edge) up to the player's
        // pill, bottom-aligned with the pill.
        void PlaceNarration()
        {
            // Drawing waits until the player's pill has a real width; the negated comparison also
            // rejects NaN.
            if (narrBox == null || root == null || player == null || player.pillzPill == null) return;
            Rect r = player.pillzPill.worldBound;
            if (!(r.width > 1f)) return;
            Vector2 min = root.WorldToLocal(r.position);
            Vector2 max = root.WorldToLocal(r.max);
            // The left edge sits 10 units in from the root, or 10 past the forfeit label's right
            // edge when that label is shown.
            float leftX = 10f;
            if (forfeitBtnLbl != null && forfeitBtnLbl.resolvedStyle.display != DisplayStyle.None
                && forfeitBtnLbl.worldBound.width > 1f)
                leftX = root.WorldToLocal(forfeitBtnLbl.worldBound.max).x + 10f;
            narrBox.style.position = Position.Absolute;
            narrBox.style.left = leftX;
            // The right edge stops 10 units short of the pill. Example: a root 1000 wide with the
            // pill at x = 700 gives right = 310.
            narrBox.style.right = root.layout.width - min.x + 10f;
            narrBox.style.top = StyleKeyword.Auto;
            // The bottom is aligned with the pill's bottom and the height matches the pill's.
            narrBox.style.bottom = root.layout.height - max.y;
            narrBox.style.height = max.y - min.y;
        }

        void StepNarration(int dir)
        {
            // Does nothing on an empty log. The index is kept within the existing lines.
            if (narrLines.Count == 0) return;
            narrIndex = Mathf.Clamp(narrIndex + dir, 0, narrLines.Count - 1);
            // Following resumes only when the step lands on the newest line.
            narrFollow = narrIndex == narrLines.Count - 1; // back at the end
            RefreshNarration(false);
        }
    }
}
