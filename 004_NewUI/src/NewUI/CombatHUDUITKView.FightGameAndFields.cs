/*
 * Exposes the fight HUD's view of the running game through a static facade and a host adapter, and
 * declares the view's own state and lookup tables. FightGame turns nullable singletons (battle,
 * scene, player, settings, tourney, keyboard) into properties and calls that mostly fall back to
 * neutral defaults. HudHost implements FightHudScreen.IFightHudHost, so that screen can open chat,
 * settings and tutorial, forfeit and send GG through popups and managers. The instance fields
 * carry HUD state across frames, and the static tables hold regexes for reducing HTML to rich
 * text, colors, shader property ids and per-skin frame data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR;
using UR.Game.Screens;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Each member re-reads a singleton on every access and, where it checks for null, returns
        /// null, 0, -1, STOP, false or a fallback instead of throwing. A few members dereference a
        /// manager directly and need it to exist; their comments say which.
        /// </summary>
        private static class FightGame
        {
            internal static BattleScene Scene => BattleScene.Instance;

            public static Battle CurrentBattle => BattleMng.Instance != null ? BattleMng.Instance.CurrentBattle : null;
            /// <summary>
            /// Both IDs read 0 when no battle is current, so callers see 0 rather than a null
            /// dereference.
            /// </summary>
            public static long BattleID => CurrentBattle != null ? CurrentBattle.ID : 0;
            public static long BattleRuleID => CurrentBattle != null ? CurrentBattle.BattleRuleID : 0;
            public static BattleConfig.GAMESTATUS GameStatus => CurrentBattle != null ? CurrentBattle.GameStatus : BattleConfig.GAMESTATUS.STOP;
            public static Player Me => PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;
            /// <summary>
            /// Reads -1 when there is no local player.
            /// </summary>
            public static long MyPlayerID => Me != null ? Me.ID : -1;
            /// <summary>
            /// Compares by ID, not reference, so a different Player object carrying the local ID
            /// still counts; it is false if either side is null.
            /// </summary>
            public static bool IsMe(Player p) => Me != null && p != null && p.ID == Me.ID;
            public static bool FirstTutorial => BattleMng.Instance != null && BattleMng.Instance.IsFirstTutorial();

            /// <summary>
            /// The dojo intro forces the simple pillzbox whatever the user's setting is.
            /// </summary>
            public static bool PillzboxSimple =>
                (BattleMng.Instance != null && BattleMng.Instance.IsDojoIntro()) ||
                (SettingsMng.Instance != null && SettingsMng.Instance.PillzboxSimple);

            /// <summary>
            /// False unless the battle, its player and the local player all exist and the battle
            /// player's ID equals the local ID.
            /// </summary>
            public static bool OwnBattle =>
                BattleMng.Instance?.CurrentBattle != null &&
                PlayerMng.Instance?.Player != null &&
                ((Player)BattleMng.Instance.CurrentBattle.Player).ID == PlayerMng.Instance.Player.ID;
            public static string HudSkinId
            {
                // Returns "default" when there is no player or the skin is null or empty;
                // otherwise it lowercases with the invariant culture, so "Riots" becomes "riots"
                // and matches the lowercase keys of PbFrameOpenings and PbFrameScreens.
                get { var me = Me; return string.IsNullOrEmpty(me?.HUDSKIN) ? "default" : me.HUDSKIN.ToLowerInvariant(); }
            }
            public static void RefreshLeftRanking(bool force) { if (Scene != null) Scene.RefreshLeftRanking(force); }

            public static void ApplyDaytimeTint() { if (Scene != null) Scene.ApplyDaytimeTint(); }

            public static void ShowWeatherText() { if (Scene != null) Scene.ShowWeatherText(); }

            /// <summary>
            /// The arena is taken to be the parent transform of the scene's CardsGroup.
            /// </summary>
            public static Transform Arena => Scene != null && Scene.CardsGroup != null ? Scene.CardsGroup.parent : null;

            /// <summary>
            /// The caller's fallback is used when the scene or CardsGroup is absent; otherwise the
            /// world Y of CardsGroup is returned.
            /// </summary>
            public static float CardsPlaneY(float fallback) => (Scene != null && Scene.CardsGroup != null) ? Scene.CardsGroup.position.y : fallback;

            /// <summary>
            /// Falls back to Camera.main when the scene has no fight camera.
            /// </summary>
            public static Camera FightCamera => Scene != null && Scene.FightCamera != null ? Scene.FightCamera : Camera.main;

            /// <summary>
            /// Returns the scene's own array for that side, or null without a scene.
            /// </summary>
            public static CardPrefab[] RowCards(bool isPlayer) => Scene == null ? null : (isPlayer ? Scene.PlayerCards : Scene.OpponentCards);

            public static CardPrefab CurrentCard(bool isPlayer) => Scene == null ? null : (isPlayer ? Scene.CurrentPlayerCard() : Scene.CurrentOpponentCard());

            public static bool HasScene => Scene != null;

            public static Transform VSCardPos(bool isPlayer) => Scene == null ? null : (isPlayer ? Scene.PlayerVSCardPos : Scene.OpponentVSCardPos);

            /// <summary>
            /// Finds the nearest ShakeThis on ArenaLayout or its parents and does nothing if there
            /// is none. It does not read the screen-shake setting itself.
            /// </summary>
            public static void ShakeArena(float amount, float duration)
            {
                if (Scene == null || Scene.ArenaLayout == null) return;
                var shake = Scene.ArenaLayout.GetComponentInParent<ShakeThis>();
                if (shake != null) shake.Shake(amount, duration);
            }

            public static EmotesUI EmotesOf(bool isPlayer)
            {
                if (Scene == null) return null;
                var panelUI = isPlayer ? Scene.PlayerInBattleUI : Scene.OpponentInBattleUI;
                return panelUI != null ? panelUI.EmotesUI : null;
            }

            public static CardInBattleZoomedUI Zoom => Scene != null ? Scene.CardInBattleZoomedUI : null;

            /// <summary>
            /// Only Scene is checked, so both zoom calls need Scene.CardInBattleZoomedUI to be
            /// assigned.
            /// </summary>
            public static void CloseZoom() { if (Scene != null) Scene.CardInBattleZoomedUI.CloseZoom(false); }

            public static void OpenZoomInfoBox() { if (Scene != null) Scene.CardInBattleZoomedUI.OnInfoBox(); }

            /// <summary>
            /// Counts the player's cards whose RoundPlayed is zero or more; for cards with
            /// RoundPlayed 0, 1 and -1 the result is 2. Null cards and cards without CardInBattle
            /// are skipped, and a missing scene gives 0.
            /// </summary>
            public static int RoundsPlayed()
            {
                int n = 0;
                if (Scene != null && Scene.PlayerCards != null)
                    foreach (var card in Scene.PlayerCards)
                        if (card != null && card.CardInBattle != null && card.CardInBattle.RoundPlayed >= 0) n++;
                return n;
            }

            public static void ArenaLightsOn() { if (FightFXsUI.Instance != null) FightFXsUI.Instance.ArenaLightsOn(); }

            public static void OpenBattleLog() { if (BattleLogUI.Instance != null) BattleLogUI.Instance.OnBattleLog(); }

            public static void SwapWatchingBattle() { if (TeamBattleMng.Instance != null) TeamBattleMng.Instance.SwapWatchingBattle(); }

            public static void SendTeamEmote(TeamMateInBattleUI mates, EmotesConfig.EMOTE e)
            {
                // Does nothing when the team mates panel or its emote UI is missing.
                if (mates != null && mates.TeamEmotesUI != null) mates.TeamEmotesUI.SendTeamEmoteFromFight(e);
            }

            /// <summary>
            /// Requires SettingsMng.Instance; ScreenShakeSafe below returns false instead when
            /// settings are absent.
            /// </summary>
            public static bool ScreenShake => SettingsMng.Instance.CurrentEnableScreenShake;

            public static bool ScreenShakeSafe => SettingsMng.Instance != null && SettingsMng.Instance.CurrentEnableScreenShake;

            /// <summary>
            /// FightClock and GGButton default to true without settings, while FightAnimationsOff
            /// defaults to false, which leaves animations on.
            /// </summary>
            public static bool FightClock => SettingsMng.Instance == null || SettingsMng.Instance.CurrentFightClock;

            public static bool GGButton => SettingsMng.Instance == null || SettingsMng.Instance.CurrentGGButton;

            public static bool FightAnimationsOff => SettingsMng.Instance != null && !SettingsMng.Instance.CurrentEnableFightAnimations;

            /// <summary>
            /// Bounds for PillzboxScale; the setter below stores whatever it is given and does not
            /// clamp to them.
            /// </summary>
            public const float PillzboxScaleMin = 0.8f;
            public const float PillzboxScaleMax = 1.6f;

            public static float PillzboxScale
            {
                // Reads 1 without settings, and a set with no settings is dropped.
                get => SettingsMng.Instance != null ? SettingsMng.Instance.PillzboxScale : 1f;
                set { if (SettingsMng.Instance != null) SettingsMng.Instance.PillzboxScale = value; }
            }

            /// <summary>
            /// Requires SettingsMng.Instance, unlike the guarded settings above.
            /// </summary>
            public static int FreePillzIndex => SettingsMng.Instance.CurrentFreePillzIndex;

            public static void PlaySFX(string sfx) { if (SoundMng.Instance != null) SoundMng.Instance.PlaySFX(sfx, 1f); }

            public static Camera UiCam => CameraUI.Instance;

            /// <summary>
            /// Delegates to RiftHUDUITKView, so both HUDs share one aura texture source.
            /// </summary>
            public static Texture2D AuraTexture() => RiftHUDUITKView.AuraTexture();

            public static bool ClubChatHasNew => ClubChatMng.Instance != null && ClubChatMng.Instance.HasNewMessage;

            public static GameObject LegacySettingsButtons => SettingsButtonsView.Instance != null ? SettingsButtonsView.Instance.gameObject : null;

            public static void RefreshMatchmakingHost() { if (MatchmakingUITKView.Instance != null) MatchmakingUITKView.Instance.RefreshHost(); }

            public static void ReplaceMissionsToast() { ProgressedMissionsUITKView.Instance?.ReplaceToast(); }

            /// <summary>
            /// The result tells whether NewsMng exists, not whether a URL is set; url may still be
            /// null or empty when this returns true.
            /// </summary>
            public static bool TryNewsPictURL(out string url)
            {
                url = NewsMng.Instance != null ? NewsMng.Instance.NewsPictURL : null;
                return NewsMng.Instance != null;
            }

            /// <summary>
            /// Null without BattleRulesMng, or whatever the manager returns for that mode.
            /// </summary>
            public static Sprite BattleRuleLogo(long mode) => BattleRulesMng.Instance != null ? BattleRulesMng.Instance.GetBattleRuleLogo(mode) : null;

            /// <summary>
            /// False when the pass view is absent, so messaging counts as locked until it exists.
            /// </summary>
            public static bool MessagesUnlocked => ClintCityPassView.Instance != null && ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.CLANCHAT);

            public static bool InFirstFight => OnboardingMng.Instance != null && OnboardingMng.Instance.InFirstFight;
            /// <summary>
            /// Null without the loading view; otherwise it picks the training or dojo sprite.
            /// </summary>
            public static Sprite WaitingSprite(bool training)
            {
                var loadingView = TrainingLoadingView.Instance;
                if (loadingView == null) return null;
                return training ? loadingView.TrainingSprite : loadingView.DojoSprite;
            }

            public static void OpenProfile(Player p)
            {
                // The local player's profile opens through PopupsMng and others' through
                // ProfileUITKView; neither instance is null-checked.
                if (IsMe(p)) PopupsMng.Instance.ShowProfile(p);
                else ProfileUITKView.Instance.Show(p, false);
            }

            /// <summary>
            /// Add and remove go straight to GGHandler.OnReceived, so handlers stay registered
            /// there until removed, and this event holds no list of its own.
            /// </summary>
            public static event Action<long, int> GGReceived
            {
                add => GGHandler.OnReceived += value;
                remove => GGHandler.OnReceived -= value;
            }
            public static bool GGReceivedFor(long battleId) => GGHandler.HasReceived(battleId);

            public static bool HasTourney => TourneyMng.Instance != null;

            /// <summary>
            /// Removing before adding means repeated calls with the same delegate leave one
            /// subscription: two calls still fire once per period change. Requires
            /// TourneyMng.Instance; check HasTourney first.
            /// </summary>
            public static void SubscribeTourney(Action a) { var t = TourneyMng.Instance; t.OnTournamentPeriodDecreased -= a; t.OnTournamentPeriodDecreased += a; }

            /// <summary>
            /// Null-safe, unlike SubscribeTourney.
            /// </summary>
            public static void UnsubscribeTourney(Action a) { if (TourneyMng.Instance != null) TourneyMng.Instance.OnTournamentPeriodDecreased -= a; }

            /// <summary>
            /// These three read TourneyMng.Instance without a check and need HasTourney to be true.
            /// </summary>
            public static bool TourneyRunning => TourneyMng.Instance.IsTourneyRunning();

            public static int TourneyCurrentSecondsLeft => TourneyMng.Instance.GetCurrentTournamentPeriodInSecondsFromNow();
            public static int TourneyNextSecondsLeft => TourneyMng.Instance.GetNextTournamentPeriodInSecondsFromNow();

            public static bool HasKeyboard => KeyboardMng.Instance != null;

            /// <summary>
            /// Requires KeyboardMng.Instance; check HasKeyboard first.
            /// </summary>
            public static void RegisterKey(KeyboardActionClass ka) => KeyboardMng.Instance.RegisterAction(ka);

            /// <summary>
            /// Silently skips everything without a keyboard manager; the list must not be null, and
            /// it is left as is for the caller to clear.
            /// </summary>
            public static void UnregisterKeys(List<KeyboardActionClass> keys)
            {
                if (KeyboardMng.Instance == null) return;
                foreach (var key in keys) KeyboardMng.Instance.UnregisterAction(key);
            }
        }

        /// <summary>
        /// Adapter the fight HUD screen calls for actions outside itself: popups, chat, settings,
        /// tutorial, forfeit and GG. It has no state apart from the saved AutoGG flag.
        /// </summary>
        private sealed class HudHost : UR.Game.Screens.FightHudScreen.IFightHudHost
        {
            /// <summary>
            /// Treated as available when GameMng is absent.
            /// </summary>
            public bool ClubChatAvailable => GameMng.Instance == null || GameMng.Instance.ClubChatAvailable;

            /// <summary>
            /// Requires GenericPopupView.Instance; ShowError and ConfirmForfeit check it, and this
            /// one does not.
            /// </summary>
            public void ShowClubChatUnavailable()
                => GenericPopupView.Instance.Show(T._("Club chat"), T._("Club chat unavailable, did you join a club?"), false);

            public void OpenClubChat()
            {
                if (MessagingView.Instance != null) MessagingView.Instance.Show("club");
            }

            public void OpenSettings()
            {
                if (SettingsUITKView.Instance != null) SettingsUITKView.Instance.Show();
            }

            public void OpenTutorial()
            {
                if (BattleScene.Instance != null) BattleScene.Instance.OnTutorial();
            }

            public bool HasBattle => BattleMng.Instance != null;
            public bool HasFightScene => BattleScene.Instance != null;

            /// <summary>
            /// Requires BattleScene.Instance; HasFightScene is there to check first.
            /// </summary>
            public void ForfeitFromScene()
            {
                BattleScene.Instance.OnForfeitFight();
            }

            /// <summary>
            /// Does nothing without the popup view. The forfeit only runs from the confirm
            /// callback, and BattleMng is checked again at that moment because it may be gone by
            /// the time the user confirms.
            /// </summary>
            public void ConfirmForfeit()
            {
                if (GenericPopupView.Instance == null) return;
                GenericPopupView.Instance.Show(
                    T._("Forfeit the fight"),
                    T._("Are you sure you want to forfeit this fight? Your opponent will win the battle."),
                    () =>
                    {
                        if (BattleMng.Instance != null) BattleMng.Instance.Forfeit();
                    },
                    null, false);
            }

            private const string AutoGGKey = "AUTO_GG";

            /// <summary>
            /// A missing key reads as false; HasValue is checked before GetValue so an unsaved flag
            /// never goes through a read.
            /// </summary>
            public bool AutoGG
            {
                get => SaveHandler.HasValue(AutoGGKey) && SaveHandler.GetValue<bool>(AutoGGKey, null);
                set => SaveHandler.SetValue(AutoGGKey, value);
            }

            /// <summary>
            /// Exposes the NO_GG refusal as an int so the screen can compare the code passed to
            /// onRefused without using GGHandler's enum.
            /// </summary>
            public int GGRefusedNoGG => (int)GGHandler.Refused.NO_GG;

            public bool GGSent(long battleId) => GGHandler.HasSent(battleId);

            /// <summary>
            /// Passes both callbacks straight to GGHandler; which one runs is left to GGHandler.
            /// </summary>
            public void SendGG(long battleId, Action onSent, Action<int, string> onRefused)
                => GGHandler.Send(battleId, onSent, onRefused);

            public void ShowError(string message)
            {
                if (GenericPopupView.Instance != null) GenericPopupView.Instance.Show(T._("Error"), message, false);
            }
        }

        private float lastHurtShake = -1f;

        /// <summary>
        /// One chip per PermKind per side, since dictionary keys are unique; mine and opponent
        /// chips are kept apart.
        /// </summary>
        private readonly Dictionary<PermKind, VisualElement> permChipsMine = new Dictionary<PermKind, VisualElement>();
        private readonly Dictionary<PermKind, VisualElement> permChipsOpp = new Dictionary<PermKind, VisualElement>();
        /// <summary>
        /// IVisualElementScheduledItem handles are what UI Toolkit returns from scheduling, and
        /// holding them allows pausing or resuming those callbacks later.
        /// </summary>
        private readonly List<IVisualElementScheduledItem> versusAnchors = new List<IVisualElementScheduledItem>();

        /// <summary>
        /// The life, goal and armed-round fields all start at int.MinValue, and lifeSeqHeldSince
        /// starts at -1.
        /// </summary>
        private int lifeSeqOverrideMine = int.MinValue, lifeSeqOverrideOpp = int.MinValue;
        private float lifeSeqHeldSince = -1f;
        private int lifeSeqGoalMine = int.MinValue, lifeSeqGoalOpp = int.MinValue;
        private int seqArmedRound = int.MinValue;

        /// <summary>
        /// Pillz overrides and preview start at int.MinValue like the life sequence fields.
        /// </summary>
        private int pillzSeqOverrideMine = int.MinValue, pillzSeqOverrideOpp = int.MinValue;
        private int pillzPreviewMine = int.MinValue;

        private float pbFxBurstAt = -10f;
        private readonly List<VisualElement> shatteredAvatars = new List<VisualElement>();
        private readonly List<KeyboardActionClass> combatKeys = new List<KeyboardActionClass>();
        private readonly List<NarrLine> narrLines = new List<NarrLine>();
        private int narrIndex = -1;
        private bool narrFollow = true;
        /// <summary>
        /// NaN in x makes this unequal to any real inset vector under Unity's Vector4 comparison,
        /// so the first real safe-area insets always compare as different.
        /// </summary>
        private Vector4 lastSafeInsets = new Vector4(float.NaN, 0, 0, 0);

        private bool rankFolded = true;
        private float rankSpanTop = -1f;
        private float rankSpanH = -1f;
        private string rankTitleText = "";
        private string pbTimerText = "--:--";
        private readonly List<VisualElement> pbNotchList = new List<VisualElement>();
        private readonly List<VisualElement> pbDebugList = new List<VisualElement>();
        /// <summary>
        /// Starts at int.MaxValue, above any real count.
        /// </summary>
        private int pbPrevEngaged = int.MaxValue;
        private int pbRound = 1;
        private int pbMaxRound = 4;
        /// <summary>
        /// Scale and wished scale start at 1, the same as PillzboxScale's value when there are no
        /// settings.
        /// </summary>
        private float pbScale = 1f;
        private float pbWish = 1f;
        private int pbResizePointer = -1;

        private float resModeLogoRatio = 1f;
        private readonly List<Graphic> zoomScrimGraphics = new List<Graphic>();

        /// <summary>
        /// Matches &lt;br&gt;, &lt;br/&gt; and &lt;br /&gt; in any case.
        /// </summary>
        private static readonly Regex BrRx = new Regex("<br\\s*/?>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a closing &lt;/p&gt; and the next opening &lt;p ...&gt; with only whitespace
        /// between, which is a paragraph boundary.
        /// </summary>
        private static readonly Regex ParaRx = new Regex("</p>\\s*<p[^>]*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the color (#RGB to 8 hex digits, or a word) after color: or color=, and group
        /// 2 is the inner text up to the first closing span or font tag. For &lt;span
        /// style="color:#FF0000"&gt;Hi&lt;/span&gt; that is "#FF0000" and "Hi". Singleline lets the
        /// inner text cross newlines, and the lazy match stops at the first closing tag, so nested
        /// spans end early.
        /// </summary>
        private static readonly Regex ColorSpanRx = new Regex("<(?:span|font)[^>]*?(?:color\\s*[:=]\\s*[\"']?\\s*)(#[0-9a-fA-F]{3,8}|[a-zA-Z]+)[^>]*>(.*?)</(?:span|font)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Group 1 is "/" for a closing tag, so &lt;strong&gt;, &lt;b class=x&gt; and &lt;/b&gt;
        /// all match and can be mapped to &lt;b&gt; or &lt;/b&gt;.
        /// </summary>
        private static readonly Regex StrongRx = new Regex("<(/?)(?:strong|b)(?:\\s[^>]*)?>", RegexOptions.IgnoreCase);
        private static readonly Regex EmRx = new Regex("<(/?)(?:em|i)(?:\\s[^>]*)?>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches any opening &lt;li&gt;, with or without attributes.
        /// </summary>
        private static readonly Regex LiRx = new Regex("<li[^>]*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches any tag whose name is not exactly b, i, u, s, color, size, sprite or link. The
        /// \b needs the name to end there, so &lt;b&gt; and &lt;/color&gt; survive, while
        /// &lt;br&gt;, &lt;bold&gt; and &lt;span&gt; match.
        /// </summary>
        private static readonly Regex OtherTagRx = new Regex("</?(?!(?:b|i|u|s|color|size|sprite|link)\\b)[a-zA-Z][^>]*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Runs of two or more spaces, tabs or no-break spaces.
        /// </summary>
        private static readonly Regex SpacesRx = new Regex("[ \\t\u00A0]{2,}");
        /// <summary>
        /// Three or more newlines with only whitespace between them, that is two or more blank
        /// lines in a row.
        /// </summary>
        private static readonly Regex BlankLinesRx = new Regex("\\n\\s*\\n\\s*\\n+");

        private static readonly Color CfxPoison = UITK.Hex("#8BE04D");
        private static readonly Color CfxHeal = UITK.Hex("#5BC8FF");
        private static readonly Color CfxPillz = UITK.Hex("#9D7BFF");
        private static readonly Color CfxPower = UITK.Hex("#5BA9FF");
        private static readonly Color CfxDmg = UITK.Hex("#FF5A4D");
        private static readonly Color CfxAtk = UITK.Hex("#FFE76B");
        private static readonly Color CfxDone = UITK.Hex("#86E08F");

        private static readonly Color CfxClanYou = UITK.Hex("#FFC21A");
        private static readonly Color CfxClanOpp = UITK.Hex("#7C5BFF");

        /// <summary>
        /// Property ids are computed once; each depends only on the shader property name given
        /// here.
        /// </summary>
        private static readonly int FxMaskId = Shader.PropertyToID("_Mask");
        private static readonly int FxMaskUVId = Shader.PropertyToID("_MaskUV");
        private static readonly int FxMaskRectId = Shader.PropertyToID("_MaskRect");
        private static readonly int FxDiscId = Shader.PropertyToID("_Disc");
        private static readonly int FxParamsId = Shader.PropertyToID("_Params");
        private static readonly int FxDriveId = Shader.PropertyToID("_Drive");
        private static readonly int FxOuterId = Shader.PropertyToID("_ColOuter");
        private static readonly int FxMidId = Shader.PropertyToID("_ColMid");
        private static readonly int FxCoreId = Shader.PropertyToID("_ColCore");
        private static readonly Color FxFuryOuter = new Color32(0xFF, 0x2A, 0x2A, 0xFF);
        /// <summary>
        /// Mid color is a third of the way from outer to core: green is about 0x2A + (0xC4 - 0x2A)
        /// * 0.33, roughly 93 of 255, while red stays full and blue stays 0.
        /// </summary>
        private static readonly Color FxFuryMid = Color.Lerp(new Color32(0xFF, 0x2A, 0x2A, 0xFF), new Color32(0xFF, 0xC4, 0x00, 0xFF), 0.33f);
        private static readonly Color FxFuryCore = new Color32(0xFF, 0xC4, 0x00, 0xFF);
        private static readonly Color StatusPoison = UITK.Hex("#39FF14");
        private static readonly Color StatusHeal = UITK.Hex("#2E9BFF");
        /// <summary>
        /// A -50% translate on both axes moves an element back by half its own width and height,
        /// which centers it on its set position.
        /// </summary>
        private static readonly StyleTranslate FxCenter = new StyleTranslate(new Translate(Length.Percent(-50f), Length.Percent(-50f)));
        /// <summary>
        /// Per-skin data built with Open from five numbers, keyed by the lowercase ids HudSkinId
        /// produces. PbFrameFallback must differ from every literal key, because a duplicate key
        /// throws in a collection initializer and fails the type's static setup.
        /// </summary>
        private static readonly Dictionary<string, Vector4> PbFrameOpenings = new Dictionary<string, Vector4>
        {
            { "allstars",   Open(112,  175, 1344, 906, 1025) },
            { "bangers",    Open( 96,  206, 1324, 930, 1025) },
            { "berzerk",    Open(112,  176, 1342, 901, 1025) },
            { "cosmohnuts", Open(109,  175, 1338, 899, 1002) },
            { PbFrameFallback, Open(110,  177, 1341, 901, 1000) },
            { "fangpiclang",Open(112,  177, 1336, 899,  997) },
            { "freaks",     Open(102,  177, 1338, 909, 1025) },
            { "frozn",      Open(112,  176, 1336, 898, 1025) },
            { "gheist",     Open(108,  177, 1340, 895, 1025) },
            { "ghostown",   Open(106,  173, 1342, 898, 1025) },
            { "hive",       Open(111,  179, 1338, 899, 1025) },
            { "huracan",    Open(113,  176, 1336, 896,  995) },
            { "jungo",      Open(116,  175, 1332, 889, 1025) },
            { "junkz",      Open(103,  176, 1343, 895, 1025) },
            { "komboka",    Open(118,  192, 1330, 850, 1025) },
            { "lajunta",    Open(111,  182, 1336, 897, 1025) },
            { "montana",    Open(111,  189, 1338, 893,  994) },
            { "nightmare",  Open(110,  195, 1338, 922, 1025) },
            { "oblivion",   Open(113,  175, 1341, 898, 1025) },
            { "oculus",     Open(112,  174, 1335, 900, 1025) },
            { "paradox",    Open(139,  185, 1308, 881, 1025) },
            { "piranas",    Open(103,  179, 1345, 892, 1025) },
            { "pussycats",  Open(113,  174, 1335, 898, 1025) },
            { "raptors",    Open(118,  180, 1320, 876, 1025) },
            { "rescue",     Open(106,  175, 1342, 904,  998) },
            { "riots",      Open(111,  217, 1337, 923, 1025) },
            { "roots",      Open(113,  190, 1334, 870, 1025) },
            { "sakrohm",    Open(114,  177, 1335, 907, 1025) },
            { "sentinel",   Open(110,  200, 1338, 918, 1025) },
            { "skeelz",     Open(115,  174, 1333, 893, 1025) },
            { "tolvack",    Open(133,  191, 1315, 855, 1025) },
            { "uluwatu",    Open( 97,  171, 1350, 883, 1014) },
            { "uppers",     Open(113,  176, 1337, 901, 1025) },
            { "vortex",     Open( 98,  223, 1325, 930, 1025) },
            { "zenith",     Open( 97,  199, 1352, 883, 1025) }
        };

        /// <summary>
        /// Two fractions per skin, each between about 0.06 and 0.16, with the same 35 keys as
        /// PbFrameOpenings, so a skin found in one table is also found in the other.
        /// </summary>
        private static readonly Dictionary<string, Vector2> PbFrameScreens   = new Dictionary<string, Vector2>
        {
            { "allstars",   new Vector2(0.1059f, 0.0741f) },
            { "bangers",    new Vector2(0.1341f, 0.0741f) },
            { "berzerk",    new Vector2(0.1054f, 0.0751f) },
            { "cosmohnuts", new Vector2(0.1108f, 0.0689f) },
            { PbFrameFallback, new Vector2(0.1085f, 0.0760f) },
            { "fangpiclang",new Vector2(0.1088f, 0.0762f) },
            { "freaks",     new Vector2(0.1098f, 0.0702f) },
            { "frozn",      new Vector2(0.1054f, 0.0751f) },
            { "gheist",     new Vector2(0.1054f, 0.0751f) },
            { "ghostown",   new Vector2(0.1112f, 0.0693f) },
            { "hive",       new Vector2(0.1059f, 0.0741f) },
            { "huracan",    new Vector2(0.1156f, 0.0613f) },
            { "jungo",      new Vector2(0.1059f, 0.0741f) },
            { "junkz",      new Vector2(0.1059f, 0.0741f) },
            { "komboka",    new Vector2(0.1337f, 0.0712f) },
            { "lajunta",    new Vector2(0.1166f, 0.0683f) },
            { "montana",    new Vector2(0.1071f, 0.0785f) },
            { "nightmare",  new Vector2(0.1283f, 0.0741f) },
            { "oblivion",   new Vector2(0.1107f, 0.0761f) },
            { "oculus",     new Vector2(0.1102f, 0.0751f) },
            { "paradox",    new Vector2(0.1239f, 0.0751f) },
            { "piranas",    new Vector2(0.1093f, 0.0712f) },
            { "pussycats",  new Vector2(0.1098f, 0.0663f) },
            { "raptors",    new Vector2(0.1210f, 0.0780f) },
            { "rescue",     new Vector2(0.1137f, 0.0681f) },
            { "riots",      new Vector2(0.1556f, 0.0624f) },
            { "roots",      new Vector2(0.1259f, 0.0751f) },
            { "sakrohm",    new Vector2(0.1059f, 0.0741f) },
            { "sentinel",   new Vector2(0.1293f, 0.0741f) },
            { "skeelz",     new Vector2(0.1059f, 0.0741f) },
            { "tolvack",    new Vector2(0.1137f, 0.0839f) },
            { "uluwatu",    new Vector2(0.1080f, 0.0710f) },
            { "uppers",     new Vector2(0.1063f, 0.0751f) },
            { "vortex",     new Vector2(0.1483f, 0.0751f) },
            { "zenith",     new Vector2(0.1166f, 0.0820f) }
        };
    }
}
