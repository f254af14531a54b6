/*
 * Displays one reward as a card mesh with a value label. SetReward activates both, sets the card's
 * scale to zero, and refreshes its material and text; ShowReward then pops it to scale 3.5.
 * HideReward slides the card along X and destroys both the card and the label, so the same prefab
 * can't be shown again after hiding.
 */
using TMPro;
using UnityEngine;

public class RewardPrefab : MonoBehaviour
{
    [SerializeField]
    GameObject cardObject ;
    [SerializeField]
    TextMeshPro valueText;
    [SerializeField]
    Material[] rewardMaterials;
    [SerializeField]
    SpriteRenderer rewardSprite;
    Reward reward;
    public Reward Reward
    {
        get { return reward ; }
    }

    public void SetReward(Reward r, bool showNow = false)
    {
        reward = r;
        cardObject.SetActive(true);
        valueText.gameObject.SetActive(true);
        // The card starts at zero scale, so it stays invisible until ShowReward tweens it up.
        cardObject.transform.localScale = Vector3.zero;
        Refresh();
        if (showNow) ShowReward();
    }

    public void ShowReward()
    {
        LeanTween.scale(cardObject, Vector3.one * 3.5f, 0.25f).setEase(LeanTweenType.easeInOutQuad);
    }

    public void HideReward()
    {
        LeanTween.moveLocalX(cardObject, 30f, 0.2f).setOnComplete(() =>
        {
            Destroy(cardObject);
            Destroy(valueText.gameObject);
        });
    }

    static string Amount(double v)
    {
        // The value is truncated to long and shortened by GetShortNumber with the argument 10000,
        // after a smaller x.
        return "<size=55%>x</size>" + BradaRio.GetShortNumber((long)v, 10000);
    }

    void Refresh()
    {
        // Renderer.materials returns a copy, so slot 1 is replaced in the copy and the array is
        // assigned back at the end; without that assignment the card would not change.
        var materials = cardObject.GetComponent<Renderer>().materials;
        switch (reward.Type.ToLowerInvariant())
        {
            case "playerxp":
            case "player_xp":
            case "battlepoints":
                materials[1] = rewardMaterials[1];
                valueText.text = Amount(reward.Value);
                // Battle-point rewards also play a level-up sound each time Refresh runs.
                SoundMng.Instance.PlaySFX("card_levelup");
                break;
            case "clintz":
                materials[1] = rewardMaterials[2];
                valueText.text = Amount(reward.Value);
                // Clintz rewards of 100000 or more trigger the overlay effect, but only when that
                // overlay exists.
                if (reward.Value >= 100000 && GenericFXsUI.Instance != null)
                    GenericFXsUI.Instance.ShowClintzWon(1.5f);
                break;
            case "credits":
                materials[1] = rewardMaterials[3];
                valueText.text = Amount(reward.Value);
                break;
            case "missionpoints":
                materials[1] = rewardMaterials[4];
                valueText.text = Amount(reward.Value);
                break;
            case "characterxp":
                materials[1] = rewardMaterials[5];
                valueText.text = Amount(reward.Value);
                break;
            case "theriftxp":
                materials[1] = rewardMaterials[6];
                valueText.text = Amount(reward.Value);
                break;
            default:
                // Unknown types fall back to material 0 and prefix the value with the raw type.
                // rewardMaterials needs at least seven entries.
                materials[1] = rewardMaterials[0];
                valueText.text = reward.Type + " " + Amount(reward.Value);
                break;
        }
        cardObject.GetComponent<Renderer>().materials = materials;
    }
}
