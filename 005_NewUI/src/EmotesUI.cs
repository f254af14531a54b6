/*
 * Routes one seat's emote actions to the fight HUD. IsMine tells whether this component belongs to
 * the local player's battle UI, and each HUD call passes that flag to pick the side. Emotes shown
 * on other panels are dropped when muted by the local toggle, by the settings or for that sender.
 * Sending starts a 3 s cooldown tracked by a LeanTween delayed call.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class EmotesUI : MonoBehaviour
{
    public bool IsEmoteOnCooldown
    {
        get
        {
            return isEmoteOnCooldown;
        }
    }

    public bool IsMuted
    {
        get
        {
            return isMuted || SettingsMng.Instance.CurrentMuteOpponentEmotes;
        }
    }

    /// <summary>
    /// False for any other panel and whenever no battle scene or player UI exists.
    /// </summary>
    private bool IsMine => BattleScene.Instance != null && BattleScene.Instance.PlayerInBattleUI != null && BattleScene.Instance.PlayerInBattleUI.EmotesUI == this;
    private NewUI.IFightHud Hud => NewUI.FightHud.Current;

    private bool isEmoteOnCooldown;
    private int cooldownTweenID = -1;
    private bool isMuted = false;

    protected void OnDestroy()
    {
        if (cooldownTweenID != -1)
        {
            LeanTween.cancel(cooldownTweenID);
            cooldownTweenID = -1;
        }
    }

    public void ShowEmote(EmotesConfig.EMOTE emote, Player sender)
    {
        // NONE shows no emote; it only sets this side's solo pillz display.
        if (emote == EmotesConfig.EMOTE.NONE)
        {
            if (Hud != null) Hud.SetSoloPillz(IsMine, true);
            return;
        }

        // The mute rules apply only to other players' panels; the local player's own emotes always
        // play.
        if (!IsMine)
        {
            if (IsMuted || (sender != null && PlayersHandler.IsEmoteMuted(sender.ID)))
                return;
        }

        SoundMng.Instance.PlaySFX(EmotesConfig.GetEmoteSFXName(emote), 1f);

        if (Hud != null) Hud.ShowSoloEmote(IsMine, emote, sender != null ? sender.LevelNumber : 0);
    }

    public void HideEmote()
    {
        if (Hud != null) Hud.HideSoloEmote(IsMine);
    }

    public void OnEmotesLayout()
    {
        // Opens the picker only during a battle whose own side is the logged-in player.
        if (BattleMng.Instance.CurrentBattle == null || BattleMng.Instance.CurrentBattle.Player.ID != PlayerMng.Instance.Player.ID)
        {
            return;
        }

        if (Hud != null) Hud.ToggleSoloEmotePicker();
    }

    public void ShowEmotesLayout()
    {
        if (Hud != null) Hud.ToggleSoloEmotePicker();
    }

    public void HideEmotesLayout()
    {
        if (Hud != null) Hud.HideSoloEmotePicker();
    }

    public void StartCooldown()
    {
        isEmoteOnCooldown = true;
        if (IsMine && Hud != null) Hud.StartEmoteCooldownFx(3f);

        // After 3 s the flag clears; the stored id lets OnDestroy cancel the pending call.
        cooldownTweenID = LeanTween.delayedCall(3f, delegate
        {
            isEmoteOnCooldown = false;
            cooldownTweenID = -1;
        }).uniqueId;
    }

    public void SendEmote(EmotesConfig.EMOTE emote)
    {
        // Without a current battle, the emote is shown locally but is neither sent nor put on
        // cooldown.
        if (BattleMng.Instance.CurrentBattle != null)
        {
            StartCooldown();

            SocketMng.Instance.SendDirectEvent(BattleMng.Instance.CurrentBattle.Opponent.ID, SocketMng.EVENT_TYPE.EMOTE, ((int)emote).ToString(), "");
        }

        ShowEmote(emote, PlayerMng.Instance.Player);
    }

    public void OnMute()
    {
        ToggleMute();
    }

    public void ToggleMute()
    {
        isMuted = !isMuted;
        // Hides an emote already on screen. This also happens when the toggle goes off but the
        // setting keeps emotes muted.
        if (IsMuted) HideEmote();
    }

    public void RefreshMutedIcon()
    {
    }
}
