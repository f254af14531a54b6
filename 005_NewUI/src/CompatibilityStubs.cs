/*
 * Declares two UI contracts. One covers scene-level popups and tooltips, rift objectives,
 * achievements and skills, rank-up animation, clan display, info-card state and stage rendering to
 * a render texture. The other covers emote display and emote cooldown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public interface IScene3DUi
{
    void ShowTooltip(string title, string desc);
    void ShowHorizontalPopup(string title, string content);
    void ShowLightRewards(List<Reward> rewards);
    void ShowTrainingLoading(bool training);
    /// <summary>
    /// The caller passes the start and end rank plus a callback, so the implementer decides when
    /// the completion action runs.
    /// </summary>
    void ShowRankUpAnim(int fromRank, int toRank, Action onAnimationComplete);
    void SpawnKoText();
    void ShowClan(Clan clan);

    /// <summary>
    /// Takes a screen-space position and reports whether it lies over a toast.
    /// </summary>
    bool IsPointerOverToast(Vector2 screenPos);

    bool TeamDeckBuilderActive { get; }

    bool InfoCardZoomed { get; }
    void InfoCardOnInfos();
    void InfoCardHide();

    void ShowRiftObjectives();
    void ShowRiftExit();
    List<int> RiftNotificationObjectivesIDs { get; }

    void ShowRiftAchievementUnlocked(RiftAchievement achievement, bool discovered);
    void ShowRiftSkill(RiftSkill skill, Action onUnlock, bool unlocked, bool unlockable);
    void RefreshHomeRiftSkills();
    void ShowRiftSkillsFromRun();
    void CloseRiftSkills();

    bool RichBackdropMotion { get; }
    RenderTexture StageRT(int w, int h);
    void AimStage(Camera cam, RenderTexture rt);
}

public interface ITeamEmotesUi
{
    bool IsEmoteOnCooldown { get; }

    /// <summary>
    /// The two flags let one method handle emotes received over a socket or shown during a fight.
    /// </summary>
    void ShowEmote(EmotesConfig.EMOTE emote, bool fromSocket, bool inFight);
    void SendTeamEmoteFromFight(EmotesConfig.EMOTE emote);
    void StartCooldown();
    void HideEmotesLayout();
}
