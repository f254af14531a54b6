/*
 * Displays one game mode tile and handles clicks on it. SetMode stores the mode and the PlayView,
 * sets logo, background and a per-mode subtitle, and greys the tile out with a red level label
 * when the player is below MinLevel. RefreshDailyBox then looks up the mode's daily box in
 * BattleRulesMng and shows it as a countdown, a ready reward or a fight gauge. OnClick routes to
 * the slot machine popup, a locked-mode popup, the events view or the mode's first room.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ModePrefab : MonoBehaviour
{

    [Header("Elements")]
    [SerializeField] Image logoImg;
    [SerializeField] Image backgroundImg;
    [SerializeField] TextMeshProUGUI infos1Text;
    [SerializeField] TextMeshProUGUI infos2Text;
    [SerializeField] GameObject notification;
    [SerializeField] Material grayScaleMat;

    [Header("Player infos")]
    [SerializeField] Image efcRankImg;

    [Header("DailyBox")]
    [SerializeField] GameObject dbButtonGroup;
    [SerializeField] Image dbGauge;
    [SerializeField] TextMeshProUGUI dbAdvancement;
    [SerializeField] GameObject dbRewardShine;
    [SerializeField] Image dbRewardImg;
    [SerializeField] TextMeshProUGUI dbNextCountdown;

    [SerializeField] Sprite[] efcSprites;

    public GameObject DBButtonGroup {
        get => dbButtonGroup;
    }

    public BattleRule Mode
    {
        get => mode;
    }

    public DailyBox DailyBox
    {
        get => dailyBox;
    }

    private BattleRule mode;
    private PlayView playView;
    private DailyBox dailyBox;

    private bool folded = true;

    protected void OnEnable()
    {
        // Each time the tile is enabled, running tweens are cancelled and it is collapsed to scale
        // zero, so the scale-up started by SetMode grows it from nothing.
        LeanTween.cancel(gameObject);
        transform.localScale = Vector3.zero;
    }

    protected void OnDisable()
    {
    }

    protected void OnDestroy()
    {
    }

    public void SetMode(BattleRule m, PlayView pv, int index)
    {
        // Tiles pop in one after another: index 3 waits 0.3 s, then grows to full size in 0.33 s
        // with an overshooting ease.
        LeanTween.scale(gameObject, Vector3.one, 0.33F).setEase(LeanTweenType.easeOutBack).setDelay(0.1F * index);

        mode = m;
        playView = pv;

        logoImg.sprite = BattleRulesMng.Instance.GetBattleRuleLogo(mode.ID);
        backgroundImg.gameObject.SetActive(true);
        backgroundImg.sprite = BattleRulesMng.Instance.GetBattleRuleBackground(mode.ID);
        notification.SetActive(false);


        // Subtitle per mode; the slot mode and any ID matching none of these branches keep
        // whatever text infos2Text already held.
        if (mode.ID == ModesConfig.FREE_FIGHT)
        {
            infos2Text.GetComponent<Translatable>().T_Start("Free PvP").Translate();
        }
        else if (mode.ID == ModesConfig.TRAINING)
        {
            infos2Text.GetComponent<Translatable>().T_Start("Free PvE").Translate();
        }
        else if (mode.ID == ModesConfig.EFC)
        {
            // Player data last fully refreshed more than 600 seconds ago is reloaded before the
            // vote notification is set; otherwise the cached flag is used at once.
            if(PlayerMng.Instance.LastPlayerFullRefreshTimestamp < AcuteUtils.Timestamp - 600) {
                PlayerMng.Instance.LoadPlayer(gameObject, () => {
                    notification.SetActive(PlayerMng.Instance.HasEFCVotes);
                }, true);
            } else {
                notification.SetActive(PlayerMng.Instance.HasEFCVotes);
            }

            infos2Text.GetComponent<Translatable>().T_Start("PvP").Translate();
            // The league badge uses EFCleague as an index into efcSprites and is shown when the
            // mode has player data or the player meets MinLevel; otherwise the badge is left as it
            // was.
            if (mode.PlayerData != null)
            {
                efcRankImg.gameObject.SetActive(true);
                efcRankImg.sprite = efcSprites[PlayerMng.Instance.Player.EFCleague];
            }
            else if (mode.MinLevel <= PlayerMng.Instance.Player.LevelNumber)
            {
                efcRankImg.gameObject.SetActive(true);
                efcRankImg.sprite = efcSprites[PlayerMng.Instance.Player.EFCleague];
            }
        }
        else if (mode.ID == ModesConfig.TEAM_DRAFT)
        {
            infos2Text.GetComponent<Translatable>().T_Start("2v2 ELO Format").Translate();
        }
        else if (mode.ID == ModesConfig.SURVIVOR)
        {
            infos2Text.GetComponent<Translatable>().T_Start("T3 PvP").Translate();
        }
        else if (mode.ID == ModesConfig.EVENTS)
        {
            infos2Text.GetComponent<Translatable>().T_Start("Custom PvP").Translate();
        }
        else if (mode.ID == ModesConfig.TUTORIAL)
        {
            infos2Text.GetComponent<Translatable>().T_Start("Tutorial").Translate();
        }
        else if (mode.ID == ModesConfig.TOURNEY)
        {
            infos2Text.GetComponent<Translatable>().T_Start("PvP").Translate();
        }
        else if (mode.ID == ModesConfig.COLISEUM)
        {
            infos2Text.GetComponent<Translatable>().T_Start("Custom").Translate();
        }
        else if (mode.ID == ModesConfig.RIFT)
        {
            infos2Text.text = T._("Alternative Gameplay");
        }
        else if (mode.ID == ModesConfig.SLOT)
        {
            notification.SetActive(SlotMachineHandler.HappyHourOpen);
        }
        // Builds a label such as "Level 10+" through the Translatable chain; it is visible only
        // when the mode is locked.
        infos1Text.GetComponent<Translatable>().T_Start("Level").X_Add(" " + mode.MinLevel + "+").Translate();
        // Below MinLevel the logo and background get the grayscale material; otherwise the
        // material is reset to null so a reused tile returns to the default UI look.
        if (mode.MinLevel > PlayerMng.Instance.Player.LevelNumber)
        {
            logoImg.material = grayScaleMat;
            backgroundImg.material = grayScaleMat;
            infos1Text.color = Color.red;
            infos1Text.gameObject.SetActive(true);
        }
        else
        {
            logoImg.material = null;
            backgroundImg.material = null;
            infos1Text.gameObject.SetActive(false);
        }
        infos2Text.gameObject.SetActive(true);
    }

    public void RefreshDailyBox()
    {
        // Locked modes return early, leaving the daily box group in whatever state it had.
        if (mode.MinLevel > PlayerMng.Instance.Player.LevelNumber) return;
        dbButtonGroup.GetComponent<UnityEngine.UI.Button>().interactable = true;
        dailyBox = BattleRulesMng.Instance.GetDailyBoxForMode(mode.ID);
        // A mode without a daily box hides the whole group.
        if (dailyBox != null)
        {
            dbButtonGroup.SetActive(true);
            // When IsOpen is true only the countdown from NextIn is shown; when NbFights has
            // reached TotalFights the gauge is full and the reward shows with its shine; otherwise
            // the gauge shows the fraction, so 2 of 5 fights gives fill 0.4 and "2/5" with a
            // smaller "/5".
            if (dailyBox.IsOpen)
            {
                dbGauge.fillAmount = 0F;
                dbAdvancement.gameObject.SetActive(false);
                dbRewardShine.SetActive(false);
                dbRewardImg.gameObject.SetActive(false);
                dbNextCountdown.gameObject.SetActive(true);
                dbNextCountdown.text = BradaRio.GetTimerTextFromSecondsLeft(dailyBox.NextIn, false, 16, true, true);
            }
            else
            {
                if (dailyBox.NbFights >= dailyBox.TotalFights)
                {
                    dbGauge.fillAmount = 1F;
                    dbAdvancement.gameObject.SetActive(false);
                    dbRewardShine.SetActive(true);
                    dbRewardImg.gameObject.SetActive(true);
                    dbNextCountdown.gameObject.SetActive(false);
                }
                else
                {
                    dbGauge.fillAmount = (float)dailyBox.NbFights / (float)dailyBox.TotalFights;
                    dbAdvancement.gameObject.SetActive(true);
                    dbAdvancement.text = dailyBox.NbFights + "<size=32>/" + dailyBox.TotalFights + "</size>";
                    dbRewardShine.SetActive(false);
                    dbRewardImg.gameObject.SetActive(false);
                    dbNextCountdown.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            dbButtonGroup.SetActive(false);
        }
    }

    // Clic sur tout le prefab
    public void OnClick()
    {
        // The slot machine skips the level check and opens its popup directly.
        if (mode.ID == ModesConfig.SLOT)
        {
            SlotMachinePopupView.Instance.Show();
            return;
        }
        if (mode.MinLevel > PlayerMng.Instance.Player.LevelNumber)
        {
            GenericPopupView.Instance.Show(T._("Wait!"), T._("This mode is locked until you reach level {0}!", mode.MinLevel));
        }
        else
        {
            if (mode.ID == ModesConfig.EVENTS)
            {
                playView.OnEvents();
            }
            else
            {
                // Other unlocked modes open their first room, so Rooms needs at least one entry.
                HomeScene.Instance.OnRoom(mode.Rooms[0]);
            }
        }
    }

    // Daily box
    public void OnDailyBox()
    {

    }
}
