/*
 * Wraps a card model shown in the collection or in team battle deck building. It spawns the model
 * once and puts it on the collection layer, then greys it out when the card is not owned. It also
 * scales it up while it is in the deck being edited. SetCard spawns the model only after the card
 * data has loaded. Until then SpawnedCard is null and the refresh methods return early. Clicks
 * open card info or feed team battle deck building. A long click while a deck is edited adds or
 * removes the card, with a shine effect that grows during the press.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class CollectionCardHandlerPrefab : MonoBehaviour
{

    public CardInCollection CardInCollection
    {
        get
        {
            return this.cardInCollection;
        }
    }

    public CardPrefab SpawnedCard
    {
        get
        {
            return this.spawnedCard;
        }
    }


    [SerializeField]
    private GameObject cardPrefab;

    [SerializeField]
    private GameObject boostIcon;

    [SerializeField]
    private MeshRenderer shineEffectRenderer;

    /// <summary>
    /// The base scale of the spawned card is 25 on every axis. The selected scale is 5% larger: 25
    /// * 1.05 gives 26.25.
    /// </summary>
    private static Vector3 referenceScale = new Vector3(25f, 25f, 25f);
    private static Vector3 selectedScale = CollectionCardHandlerPrefab.referenceScale * 1.05f;

    private CardInCollection cardInCollection;
    private CardPrefab spawnedCard;

    /// <summary>
    /// Remembered so the click handlers can snap the card back to the right resting scale after the
    /// press growth.
    /// </summary>
    private bool isSelected;

    private bool isTeamBattleCard;

    public bool SuppressInDeckEffect;
    public bool SuppressPriceTag;
    public bool SuppressOwnedCount;
    public bool ShowAsOwned;

    /// <summary>
    /// The boost icon is shown only when CardsBoosts has an entry for this card ID whose
    /// EndTimestamp is later than the current AcuteUtils timestamp. Spawning and refreshing wait
    /// for the LoadCardData callback.
    /// </summary>
    public void SetCard(CardInCollection c, bool teamBattleCard = false)
    {
        this.isTeamBattleCard = teamBattleCard;

        this.cardInCollection = c;

        this.boostIcon.SetActive(CardsDB.Instance.CardsBoosts.ContainsKey(this.cardInCollection.Card.ID) && CardsDB.Instance.CardsBoosts[this.cardInCollection.Card.ID].EndTimestamp > AcuteUtils.Timestamp);

        this.cardInCollection.Card.LoadCardData(delegate ()
        {
            this.SpawnCard();
            this.RefreshCard();
        });
    }

    public void SetCard(CardInDeck c, bool teamBattleCard = false)
    {
        // Wraps a deck card into a CardInCollection that keeps the deck card's Level and State.
        this.SetCard(new CardInCollection(c, c.Level, c.State, 0), teamBattleCard);
    }

    /// <summary>
    /// Runs the setup inside the null check once per handler, so later SetCard calls reuse the same
    /// model and only rebind its data.
    /// </summary>
    private void SpawnCard()
    {
        if (this.spawnedCard == null)
        {
            this.spawnedCard = GameObject.Instantiate(this.cardPrefab, this.transform, false).GetComponent<CardPrefab>();
            this.spawnedCard.transform.SetAsFirstSibling();
            this.spawnedCard.transform.localScale = CollectionCardHandlerPrefab.referenceScale;

            // Includes inactive children (the true argument), so every transform under the card,
            // hidden parts included, is moved to the "Collection" layer.
            for (int i = 0; i < this.spawnedCard.gameObject.GetComponentsInChildren<Transform>(true).Length; ++i)
            {
                this.spawnedCard.gameObject.GetComponentsInChildren<Transform>(true)[i].gameObject.layer = LayerMask.NameToLayer("Collection");
            }

            this.spawnedCard.OnClickCb = this.OnClick;
            this.spawnedCard.OnLongClickCb = this.OnLongClick;
            this.spawnedCard.DuringLongClickCb = this.DuringLongClick;


            // Reparenting the shine under the card makes it follow the card's position and scale
            // changes.
            this.shineEffectRenderer.transform.SetParent(this.spawnedCard.transform);
        }

        this.spawnedCard.SuppressPriceTag = this.SuppressPriceTag;
        this.spawnedCard.SuppressOwnedCount = this.SuppressOwnedCount;
        this.spawnedCard.SetCard(this.cardInCollection.Card, this.cardInCollection.Level, this.cardInCollection.State, false, false);
        this.spawnedCard.SetSerial(this.cardInCollection.Serial);


        // A card is greyed out only outside team battle, when ShowAsOwned is false, and when the
        // owned count for this level and state is zero or less.
        if (!this.isTeamBattleCard && !this.ShowAsOwned && this.cardInCollection.Card.CollectionData.GetOwnedForLevel(this.cardInCollection.Level, this.cardInCollection.State) <= 0)
        {
            this.spawnedCard.SetGrayscaleEffect(true);
        }
        else
        {
            this.spawnedCard.SetGrayscaleEffect(false);
        }
    }

    /// <summary>
    /// Pushes the suppress flags to the card and redraws it, then reapplies the greyscale and
    /// in-deck highlight. In team battle the deck builder view is asked first and the draft view
    /// second. If neither exists, the highlight is left unchanged.
    /// </summary>
    public void RefreshCard()
    {
        if (this.spawnedCard == null)
        {
            return;
        }

        this.spawnedCard.SuppressPriceTag = this.SuppressPriceTag;
        this.spawnedCard.SuppressOwnedCount = this.SuppressOwnedCount;

        this.spawnedCard.Refresh();

        if (!this.isTeamBattleCard && !this.ShowAsOwned && this.cardInCollection.Card.CollectionData.GetOwnedForLevel(this.cardInCollection.Level, this.cardInCollection.State) <= 0)
        {
            this.spawnedCard.SetGrayscaleEffect(true);
        }
        else
        {
            this.spawnedCard.SetGrayscaleEffect(false);
        }

        if (this.isTeamBattleCard)
        {
            if (TeamBattleDeckBuilderView.Instance != null)
            {
                this.EnableSelectedInDeckEffect(TeamBattleDeckBuilderView.Instance.IsCardAlreadyInDeck(this.cardInCollection.Card));
            }
            else if (TeamBattleUITKView.Instance != null)
            {
                this.EnableSelectedInDeckEffect(TeamBattleUITKView.Instance.IsCardInDraftDeck(this.cardInCollection.Card));
            }
        }
        else
        {
            DeckbuilderUI deckbuilderUI = HomeScene.Instance != null ? HomeScene.Instance.CollectionView.DeckbuilderUI : null;
            // Outside team battle the highlight applies only while the home deck builder is
            // editing a deck and SuppressInDeckEffect is false. In every other case it is cleared.
            if (!this.SuppressInDeckEffect && deckbuilderUI != null && deckbuilderUI.IsEditingDeck() && this.cardInCollection != null)
            {
                this.EnableSelectedInDeckEffect(deckbuilderUI.IsCardContainedInSelectedDeck(this.cardInCollection));
            }
            else
            {
                this.EnableSelectedInDeckEffect(false);
            }
        }
    }

    /// <summary>
    /// Reapplies the greyscale and in-deck highlight using the same rules as RefreshCard, without
    /// pushing the suppress flags or calling spawnedCard.Refresh.
    /// </summary>
    public void UpdateCollectionCardState()
    {
        if (this.spawnedCard == null)
        {
            return;
        }

        if (!this.isTeamBattleCard && !this.ShowAsOwned && this.cardInCollection.Card.CollectionData.GetOwnedForLevel(this.cardInCollection.Level, this.cardInCollection.State) <= 0)
        {
            this.spawnedCard.SetGrayscaleEffect(true);
        }
        else
        {
            this.spawnedCard.SetGrayscaleEffect(false);
        }

        if (this.isTeamBattleCard)
        {
            if (TeamBattleDeckBuilderView.Instance != null)
            {
                this.EnableSelectedInDeckEffect(TeamBattleDeckBuilderView.Instance.IsCardAlreadyInDeck(this.cardInCollection.Card));
            }
            else if (TeamBattleUITKView.Instance != null)
            {
                this.EnableSelectedInDeckEffect(TeamBattleUITKView.Instance.IsCardInDraftDeck(this.cardInCollection.Card));
            }
        }
        else
        {
            DeckbuilderUI deckbuilderUI = HomeScene.Instance != null ? HomeScene.Instance.CollectionView.DeckbuilderUI : null;
            if (!this.SuppressInDeckEffect && deckbuilderUI != null && deckbuilderUI.IsEditingDeck() && this.cardInCollection != null)
            {
                this.EnableSelectedInDeckEffect(deckbuilderUI.IsCardContainedInSelectedDeck(this.cardInCollection));
            }
            else
            {
                this.EnableSelectedInDeckEffect(false);
            }
        }
    }

    /// <summary>
    /// Expects the card to have been spawned already, because EnableSelectedInDeckEffect uses
    /// spawnedCard directly.
    /// </summary>
    public void UpdateCollectionCardStateInTeamBattle(bool inDeck)
    {
        this.EnableSelectedInDeckEffect(inDeck);
    }

    /// <summary>
    /// Selecting tweens from the current scale to 26.25 over 0.3 s with an OutQuad ease.
    /// Deselecting tweens back to 25 only when the card is not already at 25.
    /// </summary>
    private void EnableSelectedInDeckEffect(bool selected)
    {
        this.isSelected = selected;
        this.spawnedCard.EnableSelectedInDeckEffect(selected);

        Transform cardTransform = this.spawnedCard.GetComponent<Transform>();

        if (selected)
        {
            AcuteTweens.Scale(cardTransform, cardTransform.localScale, CollectionCardHandlerPrefab.selectedScale, 0.3f, Ease.OutQuad);
        }
        else
        {
            if (cardTransform.localScale != CollectionCardHandlerPrefab.referenceScale)
                AcuteTweens.Scale(cardTransform, cardTransform.localScale, CollectionCardHandlerPrefab.referenceScale, 0.3f, Ease.OutQuad);
        }
    }

    private void OnClick(CardPrefab cP)
    {
        if (this.isTeamBattleCard)
        {
            if (TeamBattleDeckBuilderView.Instance != null)
                TeamBattleDeckBuilderView.Instance.OnClickOnCard(this.cardInCollection.Card);
        }
        else
        {
            // Outside team battle, a click within 0.5 s of CollectionView.CellButtonPressedAt is
            // ignored. That early return also skips the shine hiding and scale reset below.
            if (Time.realtimeSinceStartup - CollectionView.CellButtonPressedAt < 0.5f)
                return;

            InfoCardView.Instance.ShowCardInfos(this.cardInCollection.Card, "#owned", this.cardInCollection.Level, this.cardInCollection.State, false);
            InfoCardView.Instance.SetCardSerial(this.cardInCollection.Serial);
        }

        this.shineEffectRenderer.gameObject.SetActive(false);
        // Snapping to the resting scale undoes the growth that DuringLongClick applied during the
        // press.
        cP.transform.localScale = this.isSelected ? CollectionCardHandlerPrefab.selectedScale : CollectionCardHandlerPrefab.referenceScale;
    }

    private void OnLongClick(CardPrefab cP)
    {
        if (HomeScene.Instance != null && HomeScene.Instance.CollectionView.DeckbuilderUI.IsEditingDeck() && this.cardInCollection != null)
        {
            // The deck's limit check receives the owned count for this level and state. When the
            // limit is not reached the card is added with a shine; otherwise a copy is removed and
            // the shine is hidden.
            if (!HomeScene.Instance.CollectionView.DeckbuilderUI.HasMaxCardInSelectedDeck(this.cardInCollection.Card.ID, this.cardInCollection.Level, this.cardInCollection.State, this.cardInCollection.Card.CollectionData.GetOwnedForLevel(this.cardInCollection.Level, this.cardInCollection.State)))
            {
                HomeScene.Instance.CollectionView.DeckbuilderUI.AddCardToSelectedDeck(this.cardInCollection.Card, this.cardInCollection.Level, this.cardInCollection.State);
                this.PlayShineEffect();
            }
            else
            {
                HomeScene.Instance.CollectionView.DeckbuilderUI.RemoveCardFromSelectedDeck(this.cardInCollection);
                this.shineEffectRenderer.gameObject.SetActive(false);
            }

            // Recomputes the highlight and isSelected after the deck changed, so the scale set
            // next matches the new deck contents.
            this.UpdateCollectionCardState();

            cP.transform.localScale = this.isSelected ? CollectionCardHandlerPrefab.selectedScale : CollectionCardHandlerPrefab.referenceScale;
        }
        else
        {
            // Without an active deck edit, a long click acts like a normal click.
            this.OnClick(cP);
        }
    }

    /// <summary>
    /// Called while the press lasts. The shine alpha equals duration, and the card grows by
    /// duration / 20 over its resting scale: with duration 1 on an unselected card, 25 becomes 25 *
    /// 1.05 = 26.25.
    /// </summary>
    private void DuringLongClick(CardPrefab cP, float duration)
    {
        if (HomeScene.Instance != null && HomeScene.Instance.CollectionView.DeckbuilderUI.IsEditingDeck() && this.cardInCollection != null)
        {
            // Indexing materials[1] requires the shine renderer to have at least two materials.
            Material mat = this.shineEffectRenderer.materials[1];
            this.shineEffectRenderer.gameObject.SetActive(true);

            mat.color = new Color(1f, 1f, 1f, duration);

            cP.transform.localScale = (this.isSelected ? CollectionCardHandlerPrefab.selectedScale : CollectionCardHandlerPrefab.referenceScale) * (1f + (duration / 20));
        }
    }

    /// <summary>
    /// Fades the shine alpha from 0 to 0.5 over 0.15 s. A second fade back to 0 starts after a 0.1
    /// s delay and lasts 0.15 s, and the shine object is hidden when it completes.
    /// </summary>
    public void PlayShineEffect()
    {
        Material mat = this.shineEffectRenderer.materials[1];
        this.shineEffectRenderer.gameObject.SetActive(true);
        LeanTween.value(this.shineEffectRenderer.gameObject, delegate (float value)
        {
            mat.color = new Color(1f, 1f, 1f, value);
        }, 0f, 0.5f, 0.15f);
        LeanTween.value(this.shineEffectRenderer.gameObject, delegate (float value)
        {
            mat.color = new Color(1f, 1f, 1f, value);
        }, 0.5f, 0f, 0.15f).setDelay(0.1f).setOnComplete(delegate
        {
            this.shineEffectRenderer.gameObject.SetActive(false);
        });
    }
}
