/*
 * Draws one emote: the level emote shows a badge with the sender's level number in place of a
 * sprite, and every other emote shows its sprite from EmotesConfig.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class EmotePrefab : MonoBehaviour
{
    //ELEMENTS
    [SerializeField] private Image emoteImg;
    [SerializeField] private Image levelEmoteImg;
    [SerializeField] private TextMeshProUGUI levelText;

    //VARIABLES
    private EmotesConfig.EMOTE emote;
    /// <summary>
    /// Level written on the badge when the emote is LEVEL; unused otherwise.
    /// </summary>
    private int senderLevel;

    //ACCESSORS
    public Image EmoteImg { get { return emoteImg; } }

    //METHODS
    public void SetEmote(EmotesConfig.EMOTE e, int sL)
    {
        emote = e;
        senderLevel = sL;
        Refresh();
    }
    private void Refresh()
    {
        //Set image
        if(emote == EmotesConfig.EMOTE.LEVEL)
        {
            emoteImg.gameObject.SetActive(false);
            levelEmoteImg.gameObject.SetActive(true);
            levelText.text = senderLevel.ToString();
        }

        else
        {
            emoteImg.gameObject.SetActive(true);
            levelEmoteImg.gameObject.SetActive(false);
            emoteImg.sprite = EmotesConfig.GetEmoteSprite(emote);
        }
    }
}
