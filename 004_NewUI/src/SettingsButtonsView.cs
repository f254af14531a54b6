/*
 * Shows and hides a bar of option buttons and routes its settings and chat buttons to other views.
 * Show waits one second through LeanTween before it turns on the buttons and this object and
 * updates the chat badge, while Hide acts at once, so a Hide made during that second is undone
 * when the delayed call fires.
 */
using UnityEngine;
using UnityEngine.UI;

public class SettingsButtonsView : MonoBehaviour
{
    public static SettingsButtonsView Instance;
    [SerializeField] GameObject optionsButtons;
    [SerializeField] GameObject chatNotification;

    /// <summary>
    /// The static instance is set in Awake, so it points at whichever instance was
    /// awakened most recently.
    /// </summary>
    void Awake()
    {
        Instance = this;
    }

    public void Show()
    {
        // Without the option buttons nothing is shown at all, not even this object.
        if (optionsButtons == null)
            return;
        LeanTween.delayedCall(1f, delegate
        {
            optionsButtons.SetActive(true);
            gameObject.SetActive(true);
            RefreshChatNotification();
        });
    }

    public void Hide()
    {
        // The bar itself is still hidden when there are no option buttons.
        if (optionsButtons == null)
        {
            gameObject.SetActive(false);
            return;
        }
        optionsButtons.SetActive(false);
        gameObject.SetActive(false);
    }

    public void OnSettings()
    {
        SettingsUITKView.Instance.Show();
    }

    public void OnChat()
    {
        if (GameMng.Instance.ClubChatAvailable)
            MessagingView.Instance.Show("club");
        else
            GenericPopupView.Instance.Show(T._("Club chat"), T._("Club chat unavailable, did you join a club?"), false);
    }

    public void RefreshChatNotification()
    {
        if (chatNotification == null)
            return;
        // The badge stays active only while the chat manager reports a new message.
        chatNotification.SetActive(ClubChatMng.Instance.HasNewMessage);
    }
}
