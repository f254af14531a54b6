/*
 * Shows one card relation as a text line, with the related card's name followed by its relation
 * string in white, and opens that card's details on click.
 */
using TMPro;
using UnityEngine;

public class RelationLinePrefab : MonoBehaviour
{
    [SerializeField]
    TextMeshProUGUI relationText;
    CardRelation cardRelation;


    public void SetCard(CardRelation cR)
    {
        cardRelation = cR;
        Refresh();
    }

    public void Refresh()
    {
        relationText.text = cardRelation.Card.Name + "<color=white> : " + cardRelation.GetRelationString() + "</color>";
    }

    public void OnClick()
    {
        // The details open with level 0 and empty strings for the other two arguments.
        InfoCardView.Instance.ShowCardInfos(cardRelation.Card, "", 0, "");
    }
}
