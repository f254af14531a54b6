/*
 * At subsystem registration, registers one IScene3DUi implementation with Services so 3D scene
 * code can open tooltips, popups, rewards, rift dialogs, profile sheets and effects without
 * referring to the view classes. Bridge keeps no state. Each member looks up the relevant view's
 * static instance or static helper at the moment it is called. RefreshHomeRiftSkills is the only
 * member that checks its instance for null.
 */
using System.Collections.Generic;
using UR.Game.Screens;
using UnityEngine;

// Registers the service through which the 3D scenes reach the UI views.
//
// Each method forwards to a view singleton.
public static class Scene3DUiBridge
{
    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, so the service is registered before
    /// any scene object wakes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register()
    {
        Services.Register<IScene3DUi>(new Bridge());
    }

    private sealed class Bridge : IScene3DUi
    {
        public void ShowTooltip(string title, string content) =>
            GenericToolTipView.Instance.Show(title, content);

        public void ShowHorizontalPopup(string title, string content) =>
            GenericPopupView.HorizontalInstance.Show(title, content);

        public void ShowLightRewards(List<Reward> rewards) =>
            LightRewardsView.Instance.ShowRewards(rewards);

        public void ShowTrainingLoading(bool training) =>
            TrainingLoadingView.Instance.Show(training);

        public void ShowRankUpAnim(int fromRank, int toRank, System.Action onAnimationComplete) =>
            GenericFXsUI.Instance.ShowRankUpAnim(fromRank, toRank, onAnimationComplete);

        /// <summary>
        /// Spawns the fixed text KO at the world origin, passing the colour, two floats and three
        /// flags straight to GenericFXsUI.
        /// </summary>
        public void SpawnKoText() =>
            GenericFXsUI.Instance.SpawnFadingTextFromWorldPosition(
                "KO", true, GenericFXsUI.TEXT_COLOR.HIT_LIFE, Vector3.zero, 3f, 5f, true);

        public void ShowClan(Clan clan) => ClanPopupUITKView.Instance.ShowClan(clan);

        public bool IsPointerOverToast(Vector2 screenPos)
        {
            return AdvancedNotificationsUITKView.IsPointerOverToast(screenPos);
        }

        public bool TeamDeckBuilderActive =>
            TeamBattleDeckBuilderView.Instance.gameObject.activeSelf;

        /// <summary>
        /// True when either the regular or the horizontal info card is active and zoomed. A card
        /// whose GameObject is inactive counts as not zoomed even if its IsZoomed is set.
        /// </summary>
        public bool InfoCardZoomed =>
            (InfoCardView.Instance.gameObject.activeSelf && InfoCardView.Instance.IsZoomed) ||
            (InfoCardView.HorizontalInstance.gameObject.activeSelf &&
             InfoCardView.HorizontalInstance.IsZoomed);

        public void InfoCardOnInfos() => InfoCardView.Instance.OnInfos();

        public void InfoCardHide() => InfoCardView.Instance.Hide();

        public void ShowRiftObjectives() =>
            RiftDialogsUITKView.Instance.ShowObjectives();

        public void ShowRiftExit() => RiftDialogsUITKView.Instance.ShowExitRift();

        public List<int> RiftNotificationObjectivesIDs =>
            RiftDialogsUITKView.Instance.NotificationObjectivesIDs;

        public void ShowRiftAchievementUnlocked(RiftAchievement achievement, bool discovered) =>
            RiftDialogsUITKView.Instance.ShowAchievementUnlocked(achievement, discovered);

        public void ShowRiftSkill(
            RiftSkill skill,
            System.Action onUnlock,
            bool unlocked,
            bool unlockable) =>
            RiftDialogsUITKView.Instance.ShowSkill(skill, onUnlock, unlocked, unlockable);

        public void RefreshHomeRiftSkills()
        {
            // Does nothing when no HomeScene instance exists, so callers outside the home scene
            // get no effect.
            if (HomeScene.Instance != null)
            {
                HomeScene.Instance.RiftView.RefreshSkills();
            }
        }

        public void ShowRiftSkillsFromRun() => RiftSkillsModal.ShowFromRun();

        public void CloseRiftSkills() => RiftSkillsModal.Close();

        /// <summary>
        /// True only when the device passes the dimensional-transition capability check and the
        /// quality tier also allows rich motion.
        /// </summary>
        public bool RichBackdropMotion =>
            NewUI.DimensionalTransitionManager.CapableDevice && NewUI.QualityTier.RichMotion;

        public RenderTexture StageRT(int w, int h) => NewUI.UITK.StageRT(w, h);

        public void AimStage(Camera cam, RenderTexture rt) => NewUI.UITK.AimStage(cam, rt);
    }
}
