using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the battle being fought. StatusHandler builds it from battles.status and feeds it later
/// replies; the fight scene reads it and plays cards through it.
/// </summary>
public class BattleMng : MonoBehaviour
{
    public static BattleMng Instance;

    /// <summary>
    /// The fight scene as the managers see it; the scene installs itself at load.
    /// </summary>
    public static IFightPresentation Presentation;
    /// <summary>
    /// Step and battle of the fight scene ("init", "new_round", "play_card", "versus",
    /// "post_round", "result"); they outlive the scene object.
    /// </summary>
    public static string FightStep = "";
    public static long FightBattleID;

    public const int FURY_COST = 3;
    public const int MAX_ROUNDS = 4;

    private Battle currentBattle;
    private List<int> alreadyPlayedDialogs = new List<int>();

    public BattleMng()
    {
        Instance = this;
    }

    /// <summary>
    /// A new playing battle opens the fight scene (a team battle only at its battle step).
    /// </summary>
    public Battle CurrentBattle
    {
        get { return currentBattle; }
        set
        {
            currentBattle = value;
            IsPlayCardLocked = false;
            if (value != null && value.GameStatus == BattleConfig.GAMESTATUS.PLAYING && ScenesMng.Instance != null && ScenesMng.Instance.CurrentScene != "Fight"
                && (TeamBattleMng.Instance == null || TeamBattleMng.Instance.CurrentTeam == null || TeamBattleMng.Instance.CurrentTeam.TeamBattle == null
                    || TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 5))
            {
                ScenesMng.Instance.ShowFight();
            }
        }
    }

    /// <summary>
    /// Set while a card play waits for the server, so a second play is refused.
    /// </summary>
    public bool IsPlayCardLocked { get; set; }

    public List<int> AlreadyPlayedDialogs { get { return alreadyPlayedDialogs; } }

    public bool IsInActiveBattle()
    {
        return currentBattle != null && currentBattle.GameStatus == BattleConfig.GAMESTATUS.PLAYING;
    }

    /// <summary>
    /// A later reply for the current battle: the battle takes it and the scene moves on.
    /// </summary>
    public void UpdateBattle(Data data)
    {
        if (currentBattle == null) return;
        currentBattle.SetData(data);
        if (Presentation != null && Presentation.SceneOpen) Presentation.Refresh();
    }

    /// <summary>
    /// pillz is the bet without the free pillz; fury costs FURY_COST more.
    /// </summary>
    public void PlayCard(CardInBattle card, int pillz, bool fury)
    {
        if (currentBattle == null || card == null || IsPlayCardLocked) return;
        IsPlayCardLocked = true;
        API.DoSingleApiCall(new APICall("battles.playCard", new Dictionary<string, object>() {
            { "id", currentBattle.ID },
            { "inBattleID", card.InBattleID },
            { "pillz", pillz },
            { "fury", fury }
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            IsPlayCardLocked = false;
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }
            StatusHandler.ForceStatusInBattle();
        })));
    }

    public void Forfeit()
    {
        if (currentBattle == null) return;
        API.DoSingleApiCall(new APICall("battles.forfeit", new Dictionary<string, object>() { { "id", currentBattle.ID } }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }
            // The forfeited battle is over: the scene goes to its result once the last state is in.
            StatusHandler.ForceStatusInBattle(() => { if (Presentation != null && Presentation.SceneOpen && FightStep != "result") Presentation.OnResult(); });
        })));
    }

    public int GetFuryCost() { return FURY_COST; }

    /// <summary>
    /// The free pillz the settings give each card play.
    /// </summary>
    public int GetFreePillz() { return SettingsMng.Instance != null && SettingsMng.Instance.CurrentFreePillzIndex > 0 ? 1 : 0; }

    /// <summary>
    /// Ash clouds end the fight after the weather's value in rounds.
    /// </summary>
    public int MaxRound()
    {
        BattleWeather w = currentBattle != null ? currentBattle.BattleWeather : null;
        return w != null && w.ID == WeatherConfig.WEATHER.ASH_CLOUDS ? Mathf.Clamp(Mathf.Abs(w.Value), 1, MAX_ROUNDS) : MAX_ROUNDS;
    }

    public bool IsFuryDisabledByWeather()
    {
        return currentBattle != null && currentBattle.BattleWeather != null && currentBattle.BattleWeather.ID == WeatherConfig.WEATHER.MAGNETIC_STORM;
    }

    public CardInBattle GetCardByID(int inBattleID)
    {
        if (currentBattle == null) return null;
        foreach (PlayerInBattle p in new PlayerInBattle[] { currentBattle.Player, currentBattle.Opponent })
            if (p != null)
                foreach (CardInBattle c in p.CharacterList)
                    if (c.InBattleID == inBattleID) return c;
        return null;
    }

    public bool IsFirstTutorial()
    {
        return currentBattle != null && currentBattle.BattleRuleID == ModesConfig.TUTORIAL;
    }

    /// <summary>
    /// The dojo intro is the tutorial battle with its coaching lines.
    /// </summary>
    public bool IsDojoIntro()
    {
        return IsFirstTutorial() && currentBattle.TutorialDialogs != null && currentBattle.TutorialDialogs.Count > 0;
    }
}
