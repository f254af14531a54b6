/*
 * Sends the emote bound to one button to wherever the player currently is, and shows it locally.
 * SetEmote stores the emote and two mode flags, then draws the icon with the local player's level.
 * In team-battle mode, OnClick picks an emote panel from the team's battle state, starts its
 * cooldown, shows the emote, closes the picker and sends the emote to every other team member. In
 * chat mode it posts the emote as a club chat message. Otherwise it sends the emote to the battle
 * opponent if a battle is running, and shows it on the player's own battle panel.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class EmoteButtonPrefab : MonoBehaviour
{
    //Elements
    [SerializeField] private EmotePrefab emotePrefab;

    //Props
    private EmotesConfig.EMOTE emote;
    /// <summary>
    /// Mode flags from SetEmote; the team-battle flag is checked before the chat flag in OnClick.
    /// </summary>
    private bool isChat;
    private bool isTeamBattle;

    public void SetEmote(EmotesConfig.EMOTE e, bool chat = false, bool teamBattle = false)
    {
        emote = e;
        isChat = chat;
        isTeamBattle = teamBattle;
        emotePrefab.SetEmote(emote, PlayerMng.Instance.Player.LevelNumber);
    }


    //Callbacks
    public void OnClick()
    {
        if(isTeamBattle)
        {
            if(TeamBattleMng.Instance.CurrentTeam != null && TeamBattleMng.Instance.CurrentTeam.Players != null)
            {
                // With no TeamBattle object the matchmaking view's emote panel is used. Steps 2
                // and 3 use the picks-and-bans view and step 5 uses the battle scene; any other
                // step does nothing.
                if (TeamBattleMng.Instance.CurrentTeam.TeamBattle == null)
                {
                    //Local display
                    TeamBattleMatchmakingView.Instance.TeamEmotesUI.StartCooldown();
                    TeamBattleMatchmakingView.Instance.TeamEmotesUI.ShowEmote(emote, false, false);
                    TeamBattleMatchmakingView.Instance.TeamEmotesUI.HideEmotesLayout();

                    //Send to members
                    foreach (Player p in TeamBattleMng.Instance.CurrentTeam.Players)
                    {
                        // The sender is skipped, since the emote is already shown locally; the
                        // emote is sent as its integer value written as a string.
                        if (p.ID == PlayerMng.Instance.Player.ID) continue;
                        SocketMng.Instance.SendDirectEvent(p.ID, SocketMng.EVENT_TYPE.TEAM_BATTLE_EMOTE,
                            ((int)emote).ToString(), "");
                    }
                }

                else if(TeamBattleMng
                    .Instance.CurrentTeam.TeamBattle.Step == 2
                    || TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 3)
                {
                    //Local display
                    TeamBattlePicksAndBansView.Instance.TeamEmotesUI.StartCooldown();
                    TeamBattlePicksAndBansView.Instance.TeamEmotesUI.ShowEmote(emote, false, false);
                    TeamBattlePicksAndBansView.Instance.TeamEmotesUI.HideEmotesLayout();

                    //Send to members
                    foreach (Player p in TeamBattleMng.Instance.CurrentTeam.Players)
                    {
                        if (p.ID == PlayerMng.Instance.Player.ID) continue;
                        SocketMng.Instance.SendDirectEvent(p.ID, SocketMng.EVENT_TYPE.TEAM_BATTLE_EMOTE,
                            ((int)emote).ToString(), "");
                    }
                }

                else if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 5)
                {
                    // At step 5 nothing happens, not even locally, when no battle scene instance
                    // exists.
                    if (BattleScene.Instance != null)
                    {
                        //Local display
                        BattleScene.Instance.TeamMateInBattleUI.TeamEmotesUI.StartCooldown();
                        BattleScene.Instance.TeamMateInBattleUI.TeamEmotesUI.ShowEmote(emote, false, true);
                        BattleScene.Instance.TeamMateInBattleUI.TeamEmotesUI.HideEmotesLayout();

                        //Send to members
                        foreach (Player p in TeamBattleMng.Instance.CurrentTeam.Players)
                        {
                            if (p.ID == PlayerMng.Instance.Player.ID) continue;
                            SocketMng.Instance.SendDirectEvent(p.ID, SocketMng.EVENT_TYPE.TEAM_BATTLE_EMOTE,
                                ((int)emote).ToString(), "");
                        }
                    }
                   
                }
            }
            
        }

        else
        {
            if (isChat)
            {
                // Chat emotes are plain messages made of the '@EMOTE:' prefix and the emote's
                // integer value.
                ClubChatMng.Instance.SendNewMessage("@EMOTE:" + ((int)emote).ToString());
            }

            else
            {
                //Send emote to opponent only if a battle is running
                if (BattleMng.Instance.CurrentBattle != null)
                {
                    // The cooldown starts only when the emote is actually sent to an opponent.
                    BattleScene.Instance.PlayerInBattleUI.EmotesUI.StartCooldown();
                    SocketMng.Instance.SendDirectEvent(BattleMng.Instance.CurrentBattle.Opponent.ID, SocketMng.EVENT_TYPE.BATTLE_EMOTE,
                        ((int)emote).ToString(), "");
                }

                //Always display selected emote locally
                BattleScene.Instance.PlayerInBattleUI.EmotesUI.ShowEmote(emote, PlayerMng.Instance.Player);
                BattleScene.Instance.PlayerInBattleUI.EmotesUI.HideEmotesLayout();
            }
        }
        
    }
}
