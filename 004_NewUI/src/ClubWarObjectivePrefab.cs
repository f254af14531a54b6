/*
 * Fills one club war objective row: an icon loaded from a URL, plus name, description, points and
 * progress. SetObjective binds the objective and refreshes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ClubWarObjectivePrefab : MonoBehaviour
{

    [SerializeField]
    private Image iconImg;
    [SerializeField]
    private TextMeshProUGUI nameText;
    [SerializeField]
    private TextMeshProUGUI descriptionText;
    [SerializeField]
    private TextMeshProUGUI pointsText;
    [SerializeField]
    private TextMeshProUGUI quantityText;

    private ClubWarObjective clubWarObjective;

    public void SetObjective(ClubWarObjective cWO)
    {
        this.clubWarObjective = cWO;
        this.Refresh();
    }

    public void Refresh()
    {
        ImageAPI.LoadImage(this.gameObject,
            this.clubWarObjective.IconURL,
            this.iconImg,
            null
        );

        this.nameText.text = this.clubWarObjective.Name;
        this.descriptionText.text = this.clubWarObjective.Description;
        // The points value is formatted by BradaRio.GetCleanNumber and followed by the "pts" label
        // with no space between them.
        this.pointsText.text = BradaRio.GetCleanNumber(this.clubWarObjective.Points) + T._("pts");
        // Progress reads current over maximum, for example Quantity 2 and MaxQuantity 5 give
        // "2/5".
        this.quantityText.text = this.clubWarObjective.Quantity.ToString() + "/" + this.clubWarObjective.MaxQuantity.ToString();
    }
}
