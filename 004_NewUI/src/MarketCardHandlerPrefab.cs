using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

/// <summary>
/// Holds one market slot and spawns its 3D card only once the slot first becomes visible, then
/// toggles it with visibility.
/// </summary>
public class MarketCardHandlerPrefab : MonoBehaviour
{
    //ELEMENTS
    [SerializeField] private GameObject cardPrefab;
    [SerializeField] private VisibilityChecker visibilityChecker;

    //VARAIBLES
    private CardInMarket cardInMarket;
    private CardPrefab spawnedCard;

    //ACCESSORS
    public VisibilityChecker VisibilityChecker { get { return visibilityChecker; } }
    public CardInMarket CardInMarket { get { return cardInMarket; } }
    public CardPrefab SpawnedCard { get { return spawnedCard; } }

    //METHODS
    public void SetCard(CardInMarket c)
    {
        // A null card empties the slot, hides any spawned card and removes visibility
        // callbacks.
        if(c == null)
        {
            visibilityChecker.RemoveCallbacks(OnVisible, OnInvisible);
            cardInMarket = null;

            if (spawnedCard != null)
                spawnedCard.gameObject.SetActive(false);

            return;
        }

        // Callbacks are removed before the data loads so visibility events cannot spawn a card
        // with unloaded data.
        visibilityChecker.RemoveCallbacks(OnVisible, OnInvisible);

        cardInMarket = c;
        cardInMarket.LoadCardData(() => {
            //Update spawned card if there is one
            if(spawnedCard != null)
            {
                spawnedCard.SetCard(cardInMarket, cardInMarket.Level, cardInMarket.State, false);
                spawnedCard.Refresh();

                //Edge case where card is not owned by players (since card is visible, we already know this one isn't in collection)
                //Set grayscale effect for ui prefab
                if (cardInMarket.CollectionData.TotalOwned <= 0)
                    spawnedCard.SetGrayscaleEffect(true);
            }

            // Visibility callbacks are set only after the card data has loaded.
            visibilityChecker.SetCallbacks(OnVisible, OnInvisible);
        });
    }

    private void OnVisible()
    {
        if (spawnedCard == null) SpawnCard();
        else spawnedCard.gameObject.SetActive(true);
    }
    private void OnInvisible()
    {
        if (spawnedCard != null) spawnedCard.gameObject.SetActive(false);
    }
    private void SpawnCard()
    {
        spawnedCard = Instantiate(cardPrefab, this.transform, false).GetComponent<CardPrefab>();
        // Placed first so it renders behind the slot's other children.
        spawnedCard.transform.SetAsFirstSibling();
        // The 3D card is scaled by 40 to fit the UI slot.
        spawnedCard.transform.localScale = new Vector3(40, 40, 40);

        Transform[] ts = spawnedCard.gameObject.GetComponentsInChildren<Transform>(true);
        // Every child, inactive ones included, moves to the Collection layer for the camera that
        // draws these cards.
        foreach (Transform t in ts)
            t.gameObject.layer = LayerMask.NameToLayer("Collection");

        spawnedCard.SetCard(cardInMarket, cardInMarket.Level, cardInMarket.State, false);
        spawnedCard.OnClickCb = OnClick;

        //Edge case where card is not owned by players (since card is visible, we already know this one isn't in collection)
        //Set grayscale effect for ui prefab
        if (cardInMarket.CollectionData.TotalOwned <= 0)
            spawnedCard.SetGrayscaleEffect(true);
    }
    public void RefreshCard()
    {
        // Needs a spawned card; call only after the slot has been visible once.
        spawnedCard.Refresh();

        //Also refresh grayscale effect
        if (cardInMarket.CollectionData.GetOwnedForLevel(cardInMarket.Level, cardInMarket.State) <= 0)
        {
            spawnedCard.SetGrayscaleEffect(true);
        }

        else
        {
            spawnedCard.SetGrayscaleEffect(false);
        }
    }

    private void OnClick(CardPrefab cP)
    {
        InfoCardView.Instance.ShowCardInfos(cardInMarket, "#market", level: cardInMarket.Level,
            state: cardInMarket.State, false);
    }
}
