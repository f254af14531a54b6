using System;
using UnityEngine;

// Routes each legacy popup entry point to its native sheet presenter. The entry points
// stay as they are; Views.* does the work.
public class PopupsMng : MonoBehaviour {

    #region Singleton
    public static PopupsMng Instance;
    public PopupsMng() {
        Instance = this;
    }
    #endregion

    [Header("Popups Views")]
    [SerializeField]
    MonoBehaviour profileView;
    /// <summary>
    /// Exposes the serialized panel so other code can reach the legacy host.
    /// </summary>
    public MonoBehaviour ProfileViewHost { get { return profileView; } }

    // ── Legacy public surface, delegated to the native presenters ──

    public void ShowProfile(Player p) {
        // A true result means the native sheet handled it.
        if(Views.Social.ShowProfileSheet(p))
            return;
        // No sheet for this player → fall back to the authored panel.
        Views.Social.ShowLegacyProfile(profileView, p);
    }

    public void ShowSettings() { Views.Shell.ShowSettings(); }

    /// <summary>
    /// Forwards to the legacy panel; PlayerMng.SetProfileParameter is not called here.
    /// </summary>
    public void SetProfileParameter(string param) { Views.Social.SetLegacyProfileParameter(profileView, param); }

    public void ShowNewMessage(Action onSent = null, string playerName = null, string subject = null, string message = null) {
        // With MinLevelSendPM 5, level 4 is refused and level 5 is allowed. Requires a loaded
        // player.
        if(GameMng.Instance.ClientParameters.MinLevelSendPM > PlayerMng.Instance.Player.LevelNumber) {
            Popups.Instance.Show(T._("New message"), T._("You need to be level {0} or more to send private messages", GameMng.Instance.ClientParameters.MinLevelSendPM), false);
            return;
        }
        Views.Social.ShowNewMessage(onSent, playerName, subject, message);
    }

    public void ShowFormatInfos(DeckFormat deckFormat) { Views.Social.ShowFormatInfos(deckFormat); }
}
