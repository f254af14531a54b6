/*
 * Draws one player card in a room list and routes its challenge and profile taps. SetPlayer stores
 * the player, the battle rule and an animation flag, and may collapse the background to zero
 * scale. Refresh then fills the avatar, flag, name, grade, level and club, and tweens the
 * background back in. It also picks which of the challenge button or league badge to show from the
 * battle rule. UpdateAvailability later changes the stored player's flag and tint without a full
 * redraw.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using DG.Tweening;

public class PlayerInRoomPrefab : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField] Image bgImg = null;
    [SerializeField] TextMeshProUGUI playerName = null;
    [SerializeField] TextMeshProUGUI playerRank = null;
    [SerializeField] TextMeshProUGUI playerLevel = null;
    [SerializeField] TextMeshProUGUI playerClub = null;
    [SerializeField] AvatarPrefab avatarPrefab = null;
    [SerializeField] Image playerFlagImg = null;
    [SerializeField] GameObject challengeButton = null;
    [SerializeField] Image efcRankImg = null;
    [SerializeField] TextMeshProUGUI rankText = null;
    [SerializeField] Sprite[] efcSprites = null;
    [SerializeField] Image tutorialDoneImg = null;
    [SerializeField] GameObject tutorialHighlightImg = null;

    Player player;
    long currentBattleRule;
    bool skipAnimation;

    public GameObject ChallengeButton { get { return challengeButton; } }
    public Player Player { get { return player; } }

    #region Public methods
    /// <summary>
    /// indexInList is used only to stagger the entry animation.
    /// </summary>
    public void SetPlayer(Player p, int indexInList, long battleRule, bool skipAnim = false)
    {
        player = p;
        currentBattleRule = battleRule;
        skipAnimation = skipAnim;
        // The scale is reset here so Refresh can grow it back. When animation is skipped, the
        // background keeps its current scale.
        if (!skipAnimation) bgImg.transform.localScale = Vector3.zero;
        Refresh(indexInList);
    }

    public void UpdateAvailability(bool available)
    {
        player.IsAvailable = available;
        bgImg.color = player.IsAvailable ? Color.white : Color.gray;
    }
    #endregion

    #region Privates methods
    private void Refresh(int indexInList)
    {
        bgImg.color = player.IsAvailable ? Color.white : Color.gray;
        avatarPrefab.SetPlayer(player);
        ImageAPI.LoadImage(gameObject, player.PictureURL, avatarPrefab.AvatarImg);
        // NPCs always use the WO flag. Other players look up their upper-cased country code under
        // Flags. A null country or a sprite that is not found makes the flag fully transparent.
        if (player.IsNPC == true)
        {
            playerFlagImg.sprite = Resources.Load<Sprite>("Flags/WO");
        }
        else
        {
            if (player.Country != null)
            {
                playerFlagImg.sprite = Resources.Load<Sprite>("Flags/" + player.Country.ToUpperInvariant());
                if (playerFlagImg.sprite == null)
                {
                    playerFlagImg.color = new Color(1, 1, 1, 0);
                }
            }
            else
            {
                playerFlagImg.color = new Color(1, 1, 1, 0);
            }
        }

        // Each row waits 0.1 seconds per list position before a 0.25 second ease-out-back grow, so
        // the row at index 3 starts at 0.3 seconds.
        if (bgImg != null && !skipAnimation)
            LeanTween.scale(bgImg.gameObject, Vector3.one, 0.25f).setEase(LeanTweenType.easeOutBack).setDelay(0.1f * indexInList);

        playerName.text = player.Name;
        playerRank.text = player.Grade;
        // A level number of 1000 or more has its level text passed through ApplyHauserGlow.
        playerLevel.text = player.LevelNumber >= 1000 ?
            BradaRio.ApplyHauserGlow("Lvl " + player.DisplayedLevel) : "Lvl " + player.DisplayedLevel;

        if (player.IsNPC)
        {
            playerClub.GetComponent<Translatable>().X_Start("").Translate();
        }
        else
        {
            if (player.Club != null)
                playerClub.GetComponent<Translatable>().X_Start(player.Club.Name).Translate();
            else
                playerClub.GetComponent<Translatable>().T_Start("No club").Translate();
        }

        // These five modes offer no direct challenge and show the league badge, indexed by
        // EFCleague, which must be a valid index into efcSprites. The local player and team draft
        // rooms get neither button nor badge. Anyone else gets the challenge button. rankText is
        // hidden in every branch.
        if (currentBattleRule.Equals(ModesConfig.EFC) || currentBattleRule.Equals(ModesConfig.SURVIVOR)
            || currentBattleRule.Equals(ModesConfig.TOURNEY) || currentBattleRule.Equals(ModesConfig.COLISEUM)
            || currentBattleRule.Equals(ModesConfig.TRAINING))
        {
            challengeButton.SetActive(false);
            efcRankImg.gameObject.SetActive(true);
            rankText.gameObject.SetActive(false);

            efcRankImg.sprite = efcSprites[player.EFCleague];
        }
        else if (player.ID == PlayerMng.Instance.Player.ID || currentBattleRule.Equals(ModesConfig.TEAM_DRAFT))
        {
            challengeButton.SetActive(false);
            efcRankImg.gameObject.SetActive(false);
            rankText.gameObject.SetActive(false);
        }
        else
        {
            challengeButton.SetActive(true);
            efcRankImg.gameObject.SetActive(false);
            rankText.gameObject.SetActive(false);
        }

        if (player.IsNPC && player.IsTutorialDone)
            tutorialDoneImg.gameObject.SetActive(true);
    }

    public void Highlight()
    {
        // Punch-scales by 0.1 over 0.6 seconds with infinite yoyo loops, so the pulse runs until
        // the tween is killed.
        transform.DOPunchScale(new Vector3(0.1f, 0.1f, 0.1f), 0.6f, 1, 1).SetLoops(-1, LoopType.Yoyo);
    }
    #endregion

    #region Private methods
    public void OnChallenge()
    {
        SoundMng.Instance.PlaySFX("button_play", 1.0f);

        // NPC challenges show the training loading view before asking matchmaking to start.
        if (player.IsNPC)
        {
            TrainingLoadingView.Instance.Show(false);
            MatchmakingMng.Instance.ChallengeNpc(player);
        }
        else
        {
            MatchmakingMng.Instance.ChallengePlayer(player);
        }
    }

    public void OnPlayerProfile()
    {
        // Tapping an NPC goes straight to the challenge, and tapping the local player opens the
        // own-profile popup. Other players open the profile view, which is passed whether the
        // challenge button is currently visible.
        if (player.IsNPC)
            OnChallenge();
        else if (player.ID == PlayerMng.Instance.Player.ID)
            PopupsMng.Instance.ShowProfile(player);
        else
            ProfileUITKView.Instance.Show(player, challengeButton.activeSelf);
    }
    #endregion
}
