/*
 * Shows team emotes. A headless TeamEmotesPresenter decides what to show, and this component plays
 * those decisions as LeanTween animations. Public calls (send, show, start cooldown, open or close
 * the layout) go to the presenter. The presenter raises Changed with flags, and OnPresenterChanged
 * turns those flags into bubble animations or a cooldown fill. The presenter talks back to the
 * game through the nested Host, which reads the team, player and battle singletons and sends
 * emotes over the socket. The layout and cooldown animations report back to the presenter when
 * they finish, through LayoutAnimated and CooldownEnded.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UR.Game.Screens;
using UR.Game.Screens.TeamEmotes;


public class TeamEmotesUI : MonoBehaviour, ITeamEmotesUi
{
    [SerializeField] private GameObject player1EmoteBubble;
    [SerializeField] private EmotePrefab player1EmotePrefab;
    [SerializeField] private GameObject player2EmoteBubble;
    [SerializeField] private EmotePrefab player2EmotePrefab;
    [SerializeField] private GameObject closeEmotesBtn;
    [SerializeField] private Transform emotesLayout;
    
    [SerializeField] private GameObject emoteButtonPrefab;
    [SerializeField] private Image emoteCooldownImg;
    [SerializeField] private Image emoteCooldownImgBonus;

    /// <summary>
    /// Each ID holds the LeanTween uniqueId of the stage that is running now, and is set to -1 when
    /// its sequence ends.
    /// </summary>
    int player1EmoteTweenID = 0;
    int player2EmoteTweenID = 0;
    int emoteCooldownTweenID = 0;
    ITeamEmotesUIComposition composition;

    TeamEmotesPresenter presenterField;
    /// <summary>
    /// The presenter is created the first time it is read. At that moment it is subscribed to
    /// Changed and the platform composition is built, so every public member that touches it sets
    /// everything up.
    /// </summary>
    TeamEmotesPresenter presenter
    {
        get
        {
            if (presenterField == null)
            {
                presenterField = new TeamEmotesPresenter(new Host());
                presenterField.Changed += OnPresenterChanged;
                composition = CreateComposition(NewUI.UiPlatforms.Current());
            }
            return presenterField;
        }
    }

    public TeamEmotesPresenter Presenter { get { return presenter; } }

    ITeamEmotesUIComposition CreateComposition(UR.Game.Screens.UiPlatform p)
    {
        return UiCompositions.Create<ITeamEmotesUIComposition>(p);
    }

    /// <summary>
    /// Changed is a set of flags, so one notification can start the cooldown and show a bubble at
    /// the same time.
    /// </summary>
    void OnPresenterChanged(TeamEmotesChange c)
    {
        if ((c & TeamEmotesChange.Cooldown) != 0)
        {
            RunCooldown();
        }
        if ((c & TeamEmotesChange.Bubble) != 0)
        {
            var b = presenter.PendingBubble;
            // Slot 1 goes to the first bubble. Any other slot value goes to the second.
            if (b.Slot == 1)
            {
                ShowPlayer1Emote(b.Emote, b.Sender);
            }
            else
            {
                ShowPlayer2Emote(b.Emote, b.Sender);
            }
        }
    }

    /// <summary>
    /// The presenter is disposed only if it was ever created, which avoids making a new one during
    /// teardown.
    /// </summary>
    protected void OnDestroy()
    {
        if (presenterField != null)
        {
            presenterField.Dispose();
        }
        if (emoteCooldownTweenID != -1)
        {
            LeanTween.cancel(emoteCooldownTweenID);
            emoteCooldownTweenID = -1;
        }
    }

    public bool IsEmoteOnCooldown
    {
        get { return presenter.OnCooldown; }
    }

    public void SendTeamEmote(EmotesConfig.EMOTE emote)
    {
        presenter.Send(emote, false);
    }

    public void SendTeamEmoteFromFight(EmotesConfig.EMOTE emote)
    {
        presenter.Send(emote, true);
    }

    public void ShowEmote(EmotesConfig.EMOTE emote, bool fromSocket, bool inFight)
    {
        presenter.Show(emote, fromSocket, inFight);
    }

    /// <summary>
    /// The bubble grows from scale 0 to 1 over 0.25 s, plays the emote sound when it gets there,
    /// stays for 2 s, then shrinks over 0.25 s and turns off. That is about 2.5 s in total.
    /// </summary>
    void ShowPlayer1Emote(EmotesConfig.EMOTE emote, Player sender)
    {
        if (player1EmoteBubble == null) { return; }
        player1EmoteBubble.SetActive(true);
        player1EmotePrefab.gameObject.SetActive(true);
        player1EmoteBubble.transform.localScale = Vector3.zero;
        // The tween ID is reassigned at each stage, so it always names the tween that is running
        // now.
        player1EmoteTweenID = LeanTween.scale(player1EmoteBubble, Vector3.one, 0.25f).setEaseOutBack().setOnComplete(delegate () {
            SoundMng.Instance.PlaySFX(EmotesConfig.GetEmoteSFXName(emote), 1f);

            player1EmoteTweenID = LeanTween.delayedCall(player1EmoteBubble, 2f, delegate () {
                player1EmoteTweenID = LeanTween.scale(player1EmoteBubble, Vector3.zero, 0.25f).setEaseInBack().setOnComplete(delegate () {
                    player1EmoteTweenID = -1;
                    player1EmotePrefab.gameObject.SetActive(false);
                    player1EmoteBubble.SetActive(false);
                }).uniqueId;
            }).uniqueId;

        }).uniqueId;


        // The emote content is set right after the pop-in starts, so it is already in place before
        // the bubble becomes visible.
        player1EmotePrefab.SetEmote(emote, sender.LevelNumber);
    }

    /// <summary>
    /// Works the same way as ShowPlayer1Emote, but uses the second bubble, prefab and tween ID.
    /// </summary>
    void ShowPlayer2Emote(EmotesConfig.EMOTE emote, Player sender)
    {
        if (player2EmoteBubble == null) { return; }
        player2EmoteBubble.SetActive(true);
        player2EmotePrefab.gameObject.SetActive(true);
        player2EmoteBubble.transform.localScale = Vector3.zero;
        player2EmoteTweenID = LeanTween.scale(player2EmoteBubble, Vector3.one, 0.25f).setEaseOutBack().setOnComplete(delegate () {
            SoundMng.Instance.PlaySFX(EmotesConfig.GetEmoteSFXName(emote), 1f);

            player2EmoteTweenID = LeanTween.delayedCall(player2EmoteBubble, 2f, delegate () {
                player2EmoteTweenID = LeanTween.scale(player2EmoteBubble, Vector3.zero, 0.25f).setEaseInBack().setOnComplete(delegate () {
                    player2EmoteTweenID = -1;
                    player2EmotePrefab.gameObject.SetActive(false);
                    player2EmoteBubble.SetActive(false);
                }).uniqueId;
            }).uniqueId;

        }).uniqueId;

        player2EmotePrefab.SetEmote(emote, sender.LevelNumber);
    }

    public void HideEmote()
    {
        if (player1EmotePrefab == null) { return; }
        player1EmotePrefab.gameObject.SetActive(false);
        player1EmoteBubble.SetActive(false);
        player2EmotePrefab.gameObject.SetActive(false);
        player2EmoteBubble.SetActive(false);
    }


    
    /// <summary>
    /// Clears the EventSystem selection, then opens or closes the layout depending on whether it is
    /// active now.
    /// </summary>
    public void OnEmotesLayout()
    {
        if (emotesLayout == null) { return; }
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        if (emotesLayout.gameObject.activeSelf)
        {
            HideEmotesLayout();
        }
        else
        {
            ShowEmotesLayout();
        }
    }

    public void ShowEmotesLayout()
    {
        if (emotesLayout == null) { return; }
        // The presenter can refuse to open the layout, for example while an earlier layout
        // animation has not finished. LayoutAnimated tells it when the animation is done.
        if (!presenter.BeginShowLayout()) { return; }
        // Old buttons are destroyed at once with no animation, so the new set starts from an empty
        // container.
        ClearEmotesLayout(true);
        closeEmotesBtn.SetActive(true);
        emotesLayout.gameObject.SetActive(true);
        emotesLayout.transform.localScale = Vector3.zero;
        LeanTween.scale(emotesLayout.gameObject, Vector3.one, 0.2f).setEaseOutBack().setOnComplete(delegate ()
        {
            // All the delayed callbacks share one loop variable j, which has the value 27 by the
            // time any of them runs. This separate counter i moves forward once per callback, so
            // the buttons get emote values 1 through 26 in the order they fire.
            int i = 1;
            int emotesCount = 26;
            for (int j = 1; j <= emotesCount; j++)
            {
                // The buttons are 0.02 s apart, so the last of the 26 appears 0.52 s after the
                // container has finished growing.
                LeanTween.delayedCall(j * 0.02f, delegate () {
                    var btn = GameObject.Instantiate(emoteButtonPrefab, emotesLayout, false);
                    btn.GetComponent<EmoteButtonPrefab>().SetEmote((EmotesConfig.EMOTE)i, false, true);
                    btn.transform.localScale = Vector3.zero;
                    LeanTween.scale(btn.gameObject, Vector3.one, 0.2f).setEase(LeanTweenType.easeOutElastic);
                    i++;
                    // The presenter is told the layout is done only after the 26th button exists.
                    if(i > emotesCount)
                    {
                        presenter.LayoutAnimated();
                    }
                });
            }
        });
    }

    public void HideEmotesLayout()
    {
        // Closing the layout is also gated by the presenter and ends with LayoutAnimated.
        if (!presenter.BeginHideLayout()) { return; }
        closeEmotesBtn.SetActive(false);
        ClearEmotesLayout(false);
        // The buttons shrink over 0.1 s. The container waits 0.1 s and then shrinks over 0.25 s,
        // so the buttons are gone before the container finishes closing.
        LeanTween.scale(emotesLayout.gameObject, Vector3.zero, 0.25f).setEaseInBack().setDelay(0.1f).setOnComplete(delegate()
        {
            emotesLayout.gameObject.SetActive(false);
            presenter.LayoutAnimated();
        });
    }

    /// <summary>
    /// When fast is true, the buttons are destroyed at once. Otherwise each button shrinks over 0.1
    /// s and is destroyed when its own tween ends.
    /// </summary>
    void ClearEmotesLayout(bool fast)
    {
        foreach (Transform item in emotesLayout)
        {
            if (fast)
            {
                Destroy(item.gameObject);
            }
            else
            {
                LeanTween.scale(item.gameObject, Vector3.zero, 0.1f).setOnComplete(delegate ()
                {
                    Destroy(item.gameObject);
                });
            }
        }
    }

    public void StartCooldown()
    {
        presenter.StartCooldown();
    }

    /// <summary>
    /// The cooldown lasts 3 s in both paths and always ends by calling presenter.CooldownEnded.
    /// </summary>
    void RunCooldown()
    {
        if (emoteCooldownImg == null)
        {
            // With no cooldown image to animate, a plain 3 s timer still ends the cooldown.
            emoteCooldownTweenID = LeanTween.delayedCall(3, delegate ()
            {
                presenter.CooldownEnded();
                emoteCooldownTweenID = -1;
            }).uniqueId;

            return;
        }

        emoteCooldownImg.fillAmount = 1;
        if (emoteCooldownImgBonus != null)
        {
            emoteCooldownImgBonus.fillAmount = 1;
        }

        // The fill runs from 1 down to 0 over 3 s. The bonus image, if present, shows the same
        // value.
        emoteCooldownTweenID = LeanTween.value(emoteCooldownImg.gameObject, delegate (float value) {
            emoteCooldownImg.fillAmount = value;
            if (emoteCooldownImgBonus != null)
            {
                emoteCooldownImgBonus.fillAmount = value;
            }
        }, 1, 0, 3).setOnComplete(delegate ()
        {
            presenter.CooldownEnded();
            emoteCooldownTweenID = -1;
        }).uniqueId;
    }

    /// <summary>
    /// Connects the presenter to the game's singletons. Every member reads or calls the singletons
    /// directly when it is used, so their state is live.
    /// </summary>
    sealed class Host : ITeamEmotesHost
    {
        public bool HasTeam { get { return TeamBattleMng.Instance.CurrentTeam != null; } }
        public System.Collections.Generic.IReadOnlyList<Player> TeamPlayers { get { return TeamBattleMng.Instance.CurrentTeam.Players; } }
        public int MyId { get { return PlayerMng.Instance.Player.ID; } }
        public bool BattlePlayerIsMe { get { return BattleMng.Instance.CurrentBattle.Player.ID == PlayerMng.Instance.Player.ID; } }
        public bool CombatHudOn { get { return NewUI.CombatHUDUITKView.Enabled && NewUI.CombatHUDUITKView.Instance != null; } }
        public bool TeamBattleViewOn { get { return TeamBattleUITKView.Instance != null; } }
        public void ShowHudBubble(bool mine, EmotesConfig.EMOTE emote, int level) { NewUI.CombatHUDUITKView.Instance.ShowTeamEmoteBubble(mine, emote, level); }
        public void ShowTeamBattleEmote(bool mine, EmotesConfig.EMOTE emote, int level) { TeamBattleUITKView.Instance.ShowTeamEmote(mine, emote, level); }
        public string EmoteSfx(EmotesConfig.EMOTE emote) { return EmotesConfig.GetEmoteSFXName(emote); }
        public void PlaySfx(string name) { SoundMng.Instance.PlaySFX(name, 1f); }
        /// <summary>
        /// Sends the emote's integer value as a string in a direct socket event to the given
        /// player.
        /// </summary>
        public void SendTeammateEmote(int playerId, EmotesConfig.EMOTE emote) { SocketMng.Instance.SendDirectEvent(playerId, SocketMng.EVENT_TYPE.TEAM_EMOTE, ((int)emote).ToString(), ""); }
    }
}
