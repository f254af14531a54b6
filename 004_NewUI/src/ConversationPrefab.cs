/*
 * Shows one message thread in a list: the other player's avatar and name, the subject, a read or
 * unread background, and the creation date and hour. SetConversation binds the conversation and
 * the click callback and refreshes. OnClick forwards this row to the callback and switches the
 * background to the read sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ConversationPrefab : MonoBehaviour
{

    public Conversation Conversation
    {
        get
        {
            return this.conversation;
        }
    }


    [Header("Elements")]
    [SerializeField]
    private Image avatarImg;
    [SerializeField]
    private Image conversationBgImg;
    [SerializeField]
    private TextMeshProUGUI messageTitleText;
    [SerializeField]
    private TextMeshProUGUI senderNameText;
    [SerializeField]
    private TextMeshProUGUI dateText;
    [SerializeField]
    private TextMeshProUGUI hourText;

    [Header("Sprites")]
    [SerializeField]
    private Sprite readConversationSprite;
    [SerializeField]
    private Sprite unreadConversationSprite;

    private System.Action<ConversationPrefab> onClick;
    private Conversation conversation;

    public void SetConversation(Conversation c, System.Action<ConversationPrefab> onClickOnConversation)
    {
        this.onClick = onClickOnConversation;
        this.conversation = c;
        this.Refresh();
    }

    private void Refresh()
    {
        ImageAPI.LoadImage(this.gameObject, this.conversation.OtherPlayer.PictureURL, this.avatarImg, null);
        this.conversationBgImg.sprite = this.conversation.IsRead ? this.readConversationSprite : this.unreadConversationSprite;
        this.messageTitleText.text = this.conversation.Subject;
        this.senderNameText.text = this.conversation.OtherPlayer.Name;
        // DateCreation is read as Unix seconds. ToLocalTime treats the resulting unspecified-kind
        // value as UTC, so both labels show the device's local time.
        System.DateTime dateTime = System.DateTimeOffset.FromUnixTimeSeconds(this.conversation.DateCreation).DateTime;
        // The long date format uses the current culture for day and month names, and the hour uses
        // a 24-hour clock.
        this.dateText.text = dateTime.ToLocalTime().ToString("dddd, dd MMMM yyyy");
        this.hourText.text = dateTime.ToLocalTime().ToString("HH:mm");
    }

    public void OnClick()
    {
        if (this.onClick != null)
        {
            this.onClick(this);
        }
        // Only the sprite changes here; the Conversation's IsRead flag is not touched by this
        // class.
        this.conversationBgImg.sprite = this.readConversationSprite;
    }
}
