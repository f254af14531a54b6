/*
 * Passes input on a card's clan icon to the card above it: a click goes to the parent CardPrefab,
 * a long click shows that card's clan through Scene3DUi, and hover or unhover goes to an enabled
 * parent LevitateOnHover, else to the card. Parents are looked up again on each enable; with no
 * CardPrefab found every call does nothing.
 */
using UnityEngine;

public class ClanIconInCardPrefab : MonoBehaviour
{
    private CardPrefab parentCard;
    private LevitateOnHover parentLevitate;

    private void OnEnable()
    {
        parentCard = GetComponentInParent<CardPrefab>();
        parentLevitate = GetComponentInParent<LevitateOnHover>();
    }

    public void OnClick()
    {
        if (parentCard != null)
        {
            parentCard.OnClick();
        }
    }

    public void OnLongClick()
    {
        if (parentCard != null)
        {
            Scene3DUi.Instance.ShowClan(parentCard.Card.Clan);
        }
    }

    public void OnHover(Camera cam = null)
    {
        if (parentCard != null)
        {
            if (parentLevitate != null && parentLevitate.enabled)
            {
				// Stops the levitation's pending unhover tween before hovering again.
				if(parentLevitate.UnhoverTweenID != -1)
				{
					LeanTween.cancel(parentLevitate.UnhoverTweenID, false);
					parentLevitate.UnhoverTweenID = -1;
				}
                
                parentLevitate.OnHover(cam);
            }
            else
            {
                parentCard.OnHover();
            }
        }
    }

    public void OnUnhover()
    {
        if (parentCard != null)
        {
            if (parentLevitate != null && parentLevitate.enabled)
            {
                parentLevitate.OnUnhover();
            }
            else
            {
                parentCard.OnUnhover();
            }
        }
    }
}
