/*
 * Implements IFightPresentation for the Unity fight scene and installs itself into
 * BattleMng.Presentation at startup. Each member forwards to the BattleScene singleton, its
 * player, opponent or teammate panels, the fight HUD or static battle handlers. Refresh, OnResult
 * and HideCombatWaiting skip the call when their target is missing. The other scene-facing members
 * dereference BattleScene.Instance directly and need SceneOpen to be true.
 */
using UnityEngine;

/// <summary>
/// The production IFightPresentation. Adapts the engine core onto the Unity-side
/// fight scene (BattleScene), so the core does not depend on which UI renders.
/// </summary>
public class FightPresentation : IFightPresentation
{
    /// <summary>Installed at load, before any scene.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Register()
    {
        // Replaces whatever presentation BattleMng held at that point.
        BattleMng.Presentation = new FightPresentation();
    }

    public bool SceneOpen { get { return BattleScene.Instance != null; } }
    /// <summary>
    /// True if either side currently has a card on the board.
    /// </summary>
    public bool CardOnBoard { get { return BattleScene.Instance.CurrentPlayerCard() != null || BattleScene.Instance.CurrentOpponentCard() != null; } }

    public void Refresh()
    {
        if (BattleScene.Instance != null)
        {
            BattleScene.Instance.RefreshHandler();
        }
    }

    public void OnResult()
    {
        if (BattleScene.Instance != null)
        {
            BattleScene.Instance.OnResult();
        }
    }

    public void FlushRoundLog()
    {
        VersusBattleHandler.FlushRoundLog();
    }

    public void ShowWeather()
    {
        InitBattleHandler.ShowWeather();
    }

    public void HideWeather()
    {
        InitBattleHandler.HideWeather();
    }

    public void ShowOpponentEmote(EmotesConfig.EMOTE emote, Player opponent)
    {
        BattleScene.Instance.OpponentInBattleUI.EmotesUI.ShowEmote(emote, opponent);
    }

    public void HideOpponentEmote()
    {
        BattleScene.Instance.OpponentInBattleUI.EmotesUI.HideEmote();
    }

    public void EnableCardHoverEffect(bool on, long cardID)
    {
        BattleScene.Instance.EnableCardHoverEffect(on, cardID);
    }

    public void EnableCardPillzingEffect(bool on, long cardID)
    {
        BattleScene.Instance.EnableCardPillzingEffect(on, cardID);
    }

    /// <summary>
    /// Derived from the scene's card prefabs: true when any card of that side reports being played
    /// this round.
    /// </summary>
    public bool PlayerPlayedThisRound { get { return AnyPlayedThisRound(BattleScene.Instance.PlayerCards); } }
    public bool OpponentPlayedThisRound { get { return AnyPlayedThisRound(BattleScene.Instance.OpponentCards); } }

    /// <summary>
    /// Stops at the first played card; an empty array gives false.
    /// </summary>
    private static bool AnyPlayedThisRound(CardPrefab[] cards)
    {
        foreach (var card in cards)
        {
            if (card.HasBeenPlayedThisRound()) return true;
        }
        return false;
    }

    public void ShowTeamMateNeedHelp()
    {
        BattleScene.Instance.TeamMateInBattleUI.ShowNeedHelp();
    }

    public void ReceiveTeamTip(string tip)
    {
        BattleScene.Instance.CardInBattleZoomedUI.TeamBattleTipUI.OnReceiveTip(tip, false);
    }

    public void ShowTeamMateEmote(EmotesConfig.EMOTE emote)
    {
        BattleScene.Instance.TeamMateInBattleUI.TeamEmotesUI.ShowEmote(emote, true, true);
    }

    public void RefreshLeftRanking()
    {
        BattleScene.Instance.RefreshLeftRanking(false);
    }

    public void StartRefreshTeamBattleForfeitButton()
    {
        BattleScene.Instance.StartRefreshTeamBattleForfeitButton();
    }

    public void HideCombatWaiting()
    {
        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.HideWaiting();
    }
}
