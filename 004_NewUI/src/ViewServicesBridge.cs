/*
 * At subsystem registration, registers six service objects with Services, one for each interface:
 * the UI shell, boot screens, reward screens, the pass screen, social screens and match screens.
 * Each is a stateless adapter that calls a view's static instance or a static UI helper when
 * invoked, so callers depend only on the interfaces. A few members check their instance for null
 * and then return or do nothing. The rest read the instance directly. Shell also holds two
 * operations that act on all loaded objects of a type: setting Beautify quality and restarting the
 * first active View.
 */
using System;
using System.Collections.Generic;
using BeautifyEffect;
using NewUI;
using UR.Game.Screens;
using UnityEngine;

// Registers the domain services behind the game's top UI Toolkit views, named by what they
// do.
//
// Each method forwards to a view singleton.
public static class ViewServicesBridge
{
    /// <summary>
    /// Runs before the first scene loads, so all six services exist before scene objects wake.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register()
    {
        Services.Register<IUIShell>(new Shell());
        Services.Register<IBootScreens>(new Boot());
        Services.Register<IRewardScreens>(new Rewards());
        Services.Register<IPassScreen>(new Pass());
        Services.Register<ISocialScreens>(new Social());
        Services.Register<IMatchScreens>(new Match());
    }

    private sealed class Shell : IUIShell
    {
        public bool IsTouch => DisplayProfile.IsTouch;

        /// <summary>
        /// True only when the layer service exists and has a top layer; a missing service counts as
        /// no stacked layer.
        /// </summary>
        public bool HasStackedLayer => LayerServiceHost.Service?.Top != null;

        public bool TryCancelTopLayer() => LayerServiceHost.TryCancelTop();

        public void ScanCjk(string text) => CjkFonts.Scan(text);

        public void ApplyCjkIfWanted() => CjkFonts.ApplyIfWanted();

        public void EnsureCjkForLanguage(int languageIndex) => CjkFonts.EnsureForLanguage(languageIndex);

        public void ClearUICaches() => NewUI.UITK.ClearCaches();

        public void OrientForScene(string scene) => NewUI.OrientationService.ForScene(scene);

        public void ReleaseOrientation() => NewUI.OrientationService.ReleaseToAutoRotation();

        public void PlayIntro(Action next) => NewUI.PlayIntro.Play(next);

        public void HidePlayIntro() => NewUI.PlayIntro.Hide();

        public void HideBdTip() => NewUI.BdTip.Hide();

        public void ShowTransition(GameObject caller, Action onDone, bool dontClose) =>
            TransitionView.Instance.ShowStylizedTransition(caller, onDone, dontClose);

        public void CloseTransition() => TransitionView.Instance.CloseStylizedTransition();

        public void ShowSettingsButtons() => SettingsButtonsView.Instance.Show();

        public void HideSettingsButtons() => SettingsButtonsView.Instance.Hide();

        public void RefreshChatNotification()
        {
            // Does nothing when the settings buttons view is not loaded.
            if (SettingsButtonsView.Instance != null)
            {
                SettingsButtonsView.Instance.RefreshChatNotification();
            }
        }

        /// <summary>
        /// Lets callers check for the settings view before calling ShowSettings, which reads the
        /// instance without a check.
        /// </summary>
        public bool SettingsLive => SettingsUITKView.Instance != null;

        public void ShowSettings() => SettingsUITKView.Instance.Show();

        public void ShowSmallMenu() => SmallMenuView.Instance.Show();

        public void ShowHub(string section) => HubUITKView.Show(section);

        /// <summary>
        /// Acts on every Beautify component, including those on inactive objects because the search
        /// passes true. Index 0 disables them, and 1, 2 and 3 enable them at Basic, BestPerformance
        /// and BestQuality. Any other index leaves each component unchanged. For example, 2 turns
        /// each one on with quality BestPerformance.
        /// </summary>
        public void ApplyPostProcessQuality(int qualityIndex)
        {
            foreach (Beautify b in UnityEngine.Object.FindObjectsOfType<Beautify>(true))
            {
                switch (qualityIndex)
                {
                    case 0: b.enabled = false; break;
                    case 1: b.enabled = true; b.quality = BEAUTIFY_QUALITY.Basic; break;
                    case 2: b.enabled = true; b.quality = BEAUTIFY_QUALITY.BestPerformance; break;
                    case 3: b.enabled = true; b.quality = BEAUTIFY_QUALITY.BestQuality; break;
                }
            }
        }

        public void SetDebugViewVisible(bool visible)
        {
            // Returns without effect when no DebugView is loaded; otherwise toggles its whole
            // GameObject.
            if (DebugView.Instance == null) return;
            DebugView.Instance.gameObject.SetActive(visible);
        }

        // Cycles the first live section view's root.
        public void ReloadActiveSection()
        {
            // Deactivating and then reactivating the GameObject runs the view's OnDisable and then
            // OnEnable. The return stops after the first active and enabled View. Because
            // FindObjectsOfType does not guarantee an order, which view restarts is not fixed when
            // several are active.
            foreach (View v in UnityEngine.Object.FindObjectsOfType<View>())
            {
                if (v.isActiveAndEnabled)
                {
                    v.gameObject.SetActive(false);
                    v.gameObject.SetActive(true);
                    return;
                }
            }
        }

        /// <summary>
        /// RiftLive reports whether a RiftScene instance exists; ShowRiftPathFound reads that
        /// instance without checking.
        /// </summary>
        public bool RiftLive => RiftScene.Instance != null;

        public void ShowRiftPathFound(string message) =>
            RiftScene.Instance.ShowPlayerFoundPathMessage(message);

    }

    private sealed class Boot : IBootScreens
    {
        public void ShowIntro(System.Action complete) => IntroView.Instance.ShowIntro(complete);

        public void ShowFirstLoading() => FirstLoadingView.Instance.Show();

        public void HideFirstLoading() => FirstLoadingView.Instance.Hide();

        public void SetFirstLoading(float progress) =>
            FirstLoadingView.Instance.SetLoadingInfos(FirstLoadingView.Flavour, progress);

        public void IncrementFirstLoading(float step) =>
            FirstLoadingView.Instance.IncrementLoading(FirstLoadingView.Flavour, step);

        public void SetFirstLoadingText() =>
            FirstLoadingView.Instance.SetLoadingText(FirstLoadingView.Flavour);

        public void ShowTermsOfUse(System.Action accepted) => TOSPopup.Instance.Show(accepted);

        public void ShowPrivacyPolicy(System.Action accepted) =>
            PrivacyPolicyPopup.Instance.Show(accepted);

        public void Show2FA(System.Action<string> validate, System.Action onSkip,
            System.Action cancel, bool force) =>
            TWOFACodeInputUITKView.Instance.Show(validate, onSkip, cancel, force);

        public void ResetTutorial() => TutorialView.Instance.ResetTutorial();

        public void ShowWelcomeBack() => SystemDialogsUITKView.Instance.ShowWelcomeBack();

        public void ShowNewSeason(bool missions) =>
            SystemDialogsUITKView.Instance.ShowNewSeason(missions);

        public void AddBugReportLog(string log)
        {
            // Log lines are dropped while no BugReportView exists, so lines sent before it loads
            // are not kept.
            if (BugReportView.Instance == null) return;
            BugReportView.Instance.AddLog(log);
        }
    }

    private sealed class Rewards : IRewardScreens
    {
        /// <summary>
        /// Two overloads, one taking an untyped object list and one a List&lt;Reward&gt;. A
        /// List&lt;Reward&gt; argument binds to the typed overload. Both pass callback and pack
        /// through unchanged.
        /// </summary>
        public void ShowRewards(object rewardsList, System.Action callback = null, CardsPack pack = null) =>
            RewardsView.Instance.ShowRewards(rewardsList, callback, pack);

        public void ShowRewards(List<Reward> rewards, System.Action callback = null, CardsPack pack = null) =>
            RewardsView.Instance.ShowRewards(rewards, callback, pack);

        /// <summary>
        /// True while the GameObject of either the full rewards view or the light rewards view is
        /// active.
        /// </summary>
        public bool RewardsShown =>
            RewardsView.Instance.gameObject.activeSelf ||
            LightRewardsView.Instance.gameObject.activeSelf;

        public bool ProgressedTaskShown => ProgressedTaskUITKView.Instance.IsShowing;

        public void ShowProgressedTask(PassTask task) =>
            ProgressedTaskUITKView.Instance.ShowProgressedTask(task);

        public bool ProgressedMissionShown => ProgressedMissionsUITKView.Instance.IsShowing;

        public void ShowProgressedMission(PlayerMission mission) =>
            ProgressedMissionsUITKView.Instance.ShowProgressedMission(mission);

        /// <summary>
        /// The first argument to ShowCall is always false; callers set only the other parameters,
        /// and microchip defaults to false.
        /// </summary>
        public void ShowKateCall(
            bool skipCall,
            List<string> text,
            List<string> answers,
            PassHighlight highlight,
            PassTask.CATEGORY category,
            bool microchip = false) =>
            NewUI.KateDialogUITKView.Instance.ShowCall(false, skipCall, text, answers,
                highlight, category, microchip);
    }

    private sealed class Pass : IPassScreen
    {
        public bool IsFeatureUnlocked(PassFeature feature) =>
            ClintCityPassView.Instance.IsFeatureUnlocked(feature);

        public void PreloadPass(System.Action onPreloadDone, System.Action onFailed = null) =>
            ClintCityPassView.Instance.PreloadPass(onPreloadDone, onFailed);

        public void CheckAndShowCall() => ClintCityPassView.Instance.CheckAndShowCall();
    }

    private sealed class Social : ISocialScreens
    {
        /// <summary>
        /// ClubzShown uses isActiveAndEnabled, which also requires the component itself to be
        /// enabled and not just its GameObject active.
        /// </summary>
        public GameObject ClubzHost => ClubzView.Instance.gameObject;

        public bool ClubzShown => ClubzView.Instance.isActiveAndEnabled;

        public void ReloadClub() => ClubzView.Instance.ReloadClub();

        public bool ShowingClubChat => MessagingView.IsShowingClub;

        public void OnUnreadPushed(bool messages)
        {
            // OnUnreadPushed and RefreshClubWarIfOpen forward only when their view is loaded and
            // otherwise do nothing.
            if (MessagingView.Instance != null)
            {
                MessagingView.Instance.OnUnreadPushed(messages);
            }
        }

        public void RefreshClubWarIfOpen()
        {
            if (ClubBrowserUITKView.Instance != null)
            {
                ClubBrowserUITKView.Instance.RefreshWarIfOpen();
            }
        }

        public bool ShowProfileSheet(Player p)
        {
            // Returns false without showing anything when ProfileUITKView is not loaded. True
            // means Show was called with false as its second argument.
            if (ProfileUITKView.Instance == null) return false;
            ProfileUITKView.Instance.Show(p, false);
            return true;
        }

        /// <summary>
        /// The view comes in as a MonoBehaviour and is cast to ProfileView, so it must be a
        /// ProfileView or the cast throws InvalidCastException.
        /// </summary>
        public void ShowLegacyProfile(MonoBehaviour legacyView, Player p) =>
            ((ProfileView)legacyView).ShowPlayerProfile(p);

        public void SetLegacyProfileParameter(MonoBehaviour legacyView, string param) =>
            ((ProfileView)legacyView).SetProfileParameter(param);

        public void ShowNewMessage(System.Action onSent, string playerName, string subject, string message) =>
            PlayerActionsUITKView.Instance.ShowNewMessage(onSent, playerName, subject, message);

        public void ShowFormatInfos(DeckFormat deckFormat) =>
            FormatInfosUITKView.Instance.Show(deckFormat);

        public void ShowChoice(string title, List<string> options, int currentIndex, System.Action<int> onPicked) =>
            ChoicePopupView.Show(title, options, currentIndex, onPicked);

        /// <summary>
        /// Null, not an empty dictionary, when DecksView is not loaded.
        /// </summary>
        public Dictionary<int, Deck> LoadedDecks =>
            DecksView.Instance == null ? null : DecksView.Instance.LoadedDecks;

        public void NotifyCurrentDeckChanged() => RoomView.NotifyCurrentDeckChanged();

        public void ShowClintzIncreaseIfShown(long oldClintz, long newClintz)
        {
            // The Clintz animation plays only while the info card is active and enabled; otherwise
            // the change is not animated here.
            if (InfoCardView.Instance.isActiveAndEnabled)
            {
                InfoCardView.Instance.ShowClintzIncreaseAnimation(oldClintz, newClintz);
            }
        }

        /// <summary>
        /// Lets callers check for the notifications view before AddAdvancedNotification, which
        /// reads the instance without a check.
        /// </summary>
        public bool AdvancedNotificationsLive => AdvancedNotificationsUITKView.Instance != null;

        public void AddAdvancedNotification(AdvancedNotification notification) =>
            AdvancedNotificationsUITKView.Instance.AddNewAdvancedNotification(notification);

    }

    /// <summary>
    /// Covers solo matchmaking and training loading, plus the team battle panels, which are
    /// addressed through the TeamPanel enum.
    /// </summary>
    private sealed class Match : IMatchScreens
    {
        public void ShowMatchmaking() => MatchmakingUITKView.Instance.ShowMatchmakingView();

        public void HideMatchmaking() => MatchmakingUITKView.Instance.HideMatchmakingView();

        public void SetMatchmaking(string rawInfos) => MatchmakingUITKView.Instance.SetMatchmaking(rawInfos);

        public void ShowMatchmakingCanceling() => MatchmakingUITKView.Instance.ShowAsCancelingMM();

        public void ShowTrainingLoading() => TrainingLoadingView.Instance.Show(true);

        /// <summary>
        /// ShowTrainingLoading always calls Show with true and does not check the instance; Hide
        /// skips a missing instance.
        /// </summary>
        public void HideTrainingLoading()
        {
            if (TrainingLoadingView.Instance != null)
            {
                TrainingLoadingView.Instance.Hide();
            }
        }

        /// <summary>
        /// Maps a TeamPanel to its view for the open check. Any value not listed, including
        /// Forfeit, falls through to the forfeit view.
        /// </summary>
        private static UnityEngine.MonoBehaviour Panel(TeamPanel panel) => panel switch
        {
            TeamPanel.Matchmaking => TeamBattleMatchmakingView.Instance,
            TeamPanel.Invite => TeamBattleInviteView.Instance,
            TeamPanel.Found => TeamBattleFoundView.Instance,
            TeamPanel.PicksAndBans => TeamBattlePicksAndBansView.Instance,
            TeamPanel.DeckBuilder => TeamBattleDeckBuilderView.Instance,
            TeamPanel.Result => TeamBattleResultView.Instance,
            _ => TeamBattleForfeitView.Instance,
        };

        /// <summary>
        /// A panel counts as open when its own GameObject is active, whatever the state of its
        /// parents.
        /// </summary>
        public bool IsTeamPanelOpen(TeamPanel panel) => Panel(panel).gameObject.activeSelf;

        public void ShowTeamPanel(TeamPanel panel)
        {
            // Each listed panel value calls its view's Show; a value outside these seven cases
            // does nothing.
            switch (panel)
            {
                case TeamPanel.Matchmaking: TeamBattleMatchmakingView.Instance.Show(); break;
                case TeamPanel.Invite: TeamBattleInviteView.Instance.Show(); break;
                case TeamPanel.Found: TeamBattleFoundView.Instance.Show(); break;
                case TeamPanel.PicksAndBans: TeamBattlePicksAndBansView.Instance.Show(); break;
                case TeamPanel.DeckBuilder: TeamBattleDeckBuilderView.Instance.Show(); break;
                case TeamPanel.Result: TeamBattleResultView.Instance.Show(); break;
                case TeamPanel.Forfeit: TeamBattleForfeitView.Instance.Show(); break;
            }
        }

        public void RefreshTeamPanel(TeamPanel panel)
        {
            // Invite has no case here, so a refresh request for the invite panel does nothing.
            switch (panel)
            {
                case TeamPanel.Matchmaking: TeamBattleMatchmakingView.Instance.Refresh(); break;
                case TeamPanel.Found: TeamBattleFoundView.Instance.Refresh(); break;
                case TeamPanel.PicksAndBans: TeamBattlePicksAndBansView.Instance.Refresh(); break;
                case TeamPanel.DeckBuilder: TeamBattleDeckBuilderView.Instance.Refresh(); break;
                case TeamPanel.Result: TeamBattleResultView.Instance.Refresh(); break;
                case TeamPanel.Forfeit: TeamBattleForfeitView.Instance.Refresh(); break;
            }
        }

        public void HideTeamPanel(TeamPanel panel)
        {
            switch (panel)
            {
                case TeamPanel.Matchmaking: TeamBattleMatchmakingView.Instance.Hide(); break;
                case TeamPanel.Invite: TeamBattleInviteView.Instance.Hide(); break;
                case TeamPanel.Found: TeamBattleFoundView.Instance.Hide(); break;
                case TeamPanel.PicksAndBans: TeamBattlePicksAndBansView.Instance.Hide(); break;
                case TeamPanel.DeckBuilder: TeamBattleDeckBuilderView.Instance.Hide(); break;
                case TeamPanel.Result: TeamBattleResultView.Instance.Hide(); break;
                case TeamPanel.Forfeit: TeamBattleForfeitView.Instance.Hide(); break;
            }
        }

        public void ShowTeamBackdrop() => TeamBattleBackgroundView.Instance.Show();

        public void HideTeamBackdrop() => TeamBattleBackgroundView.Instance.Hide();

        public void ShowTeamBackground(bool show) => TeamBattleBackgroundView.Instance.ShowBackground(show);

        /// <summary>
        /// This member checks the instance for null and uses activeInHierarchy, so a backdrop under
        /// an inactive parent counts as not shown.
        /// </summary>
        public bool TeamBackdropShown =>
            TeamBattleBackgroundView.Instance != null &&
            TeamBattleBackgroundView.Instance.gameObject.activeInHierarchy;

        public void SetTeamMatchmaking(string rawInfos) =>
            TeamBattleMatchmakingView.Instance.SetMatchmaking(rawInfos);

        public void StopTeamMatchmaking() => TeamBattleMatchmakingView.Instance.StopMatchmaking();

        public void ShowTeamMatchmakingCanceling() =>
            TeamBattleMatchmakingView.Instance.ShowAsCancelingMM();

        public void ShowTeamEmote(TeamPanel panel, EmotesConfig.EMOTE emote)
        {
            // Only PicksAndBans shows the emote on its own emote UI; every other panel value uses
            // the matchmaking view's emote UI, with the same flags true and false.
            if (panel == TeamPanel.PicksAndBans)
            {
                TeamBattlePicksAndBansView.Instance.TeamEmotesUI.ShowEmote(emote, true, false);
                return;
            }
            TeamBattleMatchmakingView.Instance.TeamEmotesUI.ShowEmote(emote, true, false);
        }

    }
}
