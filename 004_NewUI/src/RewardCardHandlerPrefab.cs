/*
 * Drives the reveal of one reward card. SetCard stores the card and, for light reveals, shows it
 * as soon as its data loads; otherwise ShowCard is called from outside. ShowCard plays a sound by
 * rarity and state, flashes the clan sprite, and instantiates the card prefab. It then tweens the
 * card from zero scale to a rest scale with a short lift along Z, re-enabling hover levitation at
 * the end. FrameReveal derives that scale, the lift, the new-icon offset and the exit distance
 * from the reveal camera. HideCard slides the card out by the exit distance and destroys it.
 */
using System;
using UnityEngine;

public class RewardCardHandlerPrefab : MonoBehaviour
{
    [Header("Card prefab")]
    [SerializeField]
    GameObject cardPrefab;
    [SerializeField]
    SpriteRenderer clanSprite;

    [Header("Hints")]
    [SerializeField]
    GameObject prismaticHint;
    [SerializeField]
    GameObject immortalHint;

    [Header("New")]
    [SerializeField]
    GameObject newIcon;

    CardPrefab instantiatedCardPrefab;
    CardInReward card;

    /// <summary>
    /// These are the largest shares of the visible frustum height and width the revealed card may
    /// fill. FrameReveal keeps whichever gives the smaller scale.
    /// </summary>
    public const float RestShareOfHeight = 0.43f;
    public const float RestShareOfWidth = 0.67f;

    const float RiseGrowth = 1.08f;
    const float NewIconGap = 1.4f;
    const float LightRestScale = 2f;
    const float LightLiftLocal = 15f;

    /// <summary>
    /// Fallback values used when FrameReveal can't compute them. Light reveals overwrite the first
    /// two with the Light constants.
    /// </summary>
    float restScale = 2f;
    float liftLocal = 1f;
    float restHalfHeightLocal = 7f;
    float exitLocal = 30f;

    public CardInReward Card
    {
        get { return card; }
    }
    bool light;

    public RectTransform RevealedFace
    {
        get { return instantiatedCardPrefab != null ? instantiatedCardPrefab.FaceRect : null; }
    }

    public void SetCard(CardInReward c, bool isLight = false)
    {
        card = c;
        light = isLight;
        card.LoadCardData(() =>
        {
            if (isLight) ShowCard(isLight);
        });
    }

    public void ShowCard(bool skipNew = false)
    {
        // The delayed call reads restHalfHeightLocal when it fires 1.5 s later, after FrameReveal
        // below has set it. The badge then sits NewIconGap above the card's top edge and pops from
        // zero to scale 2.
        if (!skipNew && RewardsView.Instance.IsNewCard(card))
        {
            RewardsView.Instance.ShowNewCard(card);
            LeanTween.delayedCall(1.5f, () =>
            {
                var ls = newIcon.transform.localPosition;
                newIcon.transform.localPosition = new Vector3(0f, restHalfHeightLocal + NewIconGap, ls.z);
                newIcon.SetActive(true);
                newIcon.transform.localScale = Vector3.zero;
                LeanTween.scale(newIcon, Vector3.one * 2f, 0.33f).setEase(LeanTweenType.easeOutBack);
            });
        }

        // Epic cards choose their sound first, so the state checks below apply only to other
        // rarities. The "i" state plays two sounds together.
        if (card.Rarity == RarityConfig.RARITIES.EPIC)
        {
            if (card.State.Equals("p")) SoundMng.Instance.PlaySFX("reveal_cr_p");
            else SoundMng.Instance.PlaySFX("reveal_cr");
        }
        else if (card.State.Equals("rp")) SoundMng.Instance.PlaySFX("reveal_mt");
        else if (card.State.Equals("p")) SoundMng.Instance.PlaySFX("reveal_card_prismatic", 1);
        else if (card.State.Equals("i"))
        {
            SoundMng.Instance.PlaySFX("reveal_immortal_epic", 1);
            SoundMng.Instance.PlaySFX("reveal_card_prismatic", 1);
        }
        else SoundMng.Instance.PlaySFX("reveal_card");

        clanSprite.sprite = ClansMng.Instance.GetClanSprite(card.Clan);
        AcuteTweens.LerpSpriteRendererColor(clanSprite, new Color(1, 1, 1, 1), 0.25f);
        GameObject go = Instantiate(cardPrefab, transform);
        instantiatedCardPrefab = go.GetComponent<CardPrefab>();
        // Hover levitation stays off until the rise tween finishes, so it doesn't act while the
        // scale and Z tweens run.
        instantiatedCardPrefab.GetComponent<LevitateOnHover>().enabled = false;

        // FrameReveal divides by the prefab's current scale, so it must run here, before that
        // scale is set to zero below; afterward it would return early and keep the fallback
        // values.
        if (light)
        {
            restScale = LightRestScale;
            liftLocal = LightLiftLocal;
        }
        else FrameReveal();
        // The clan sprite grows to twice the rest scale behind the card.
        LeanTween.scale(clanSprite.gameObject, Vector3.one * (2 * restScale), 0.25f);

        // Initial card transform
        instantiatedCardPrefab.transform.localScale = Vector3.zero;

        // Reveal the card
        instantiatedCardPrefab.SuppressPriceTag = true;
        instantiatedCardPrefab.SetCard(card, 0, "");
        instantiatedCardPrefab.SetBansVisible(false);

        // Moves every child, inactive ones included, onto this handler's layer.
        foreach (var item in instantiatedCardPrefab.gameObject.GetComponentsInChildren<Transform>(true))
            item.gameObject.layer = gameObject.layer;

        if (card.State.Equals("p")) prismaticHint.SetActive(true);
        else if (card.State.Equals("i")) immortalHint.SetActive(true);

        // After the clan flash, the card scales to restScale with overshoot while moving to
        // -liftLocal in Z over 0.2 s. It then settles back to Z 0 over 0.3 s.
        LeanTween.delayedCall(0.25f, () =>
        {
            AcuteTweens.LerpSpriteRendererColor(clanSprite, new Color(1, 1, 1, 0), 0.25f);
            LeanTween.scale(instantiatedCardPrefab.gameObject, Vector3.one * restScale, 0.4f).setEase(LeanTweenType.easeOutBack);
            LeanTween.moveLocalZ(instantiatedCardPrefab.gameObject, -liftLocal, 0.2f).setEase(LeanTweenType.easeOutQuad).setOnComplete(() =>
            {
                LeanTween.moveLocalZ(instantiatedCardPrefab.gameObject, 0f, 0.3f).setEase(LeanTweenType.easeInOutQuad).setOnComplete(() =>
                {
                    instantiatedCardPrefab.GetComponent<LevitateOnHover>().enabled = true;
                });
            });
        });
    }

    // Sizes the revealed card from the reveal camera's frustum at the card's plane.
    void FrameReveal()
    {
        Camera cam = RewardsView.Instance != null ? RewardsView.Instance.RevealCamera : null;
        RectTransform faceRect = instantiatedCardPrefab.FaceRect;
        float objScale = instantiatedCardPrefab.transform.localScale.x;
        float packScale = transform.lossyScale.x;
        // A missing camera or face, or a non-positive scale, leaves the fallback values in place.
        if (cam == null || faceRect == null || objScale <= 0f || packScale <= 0f) return;

        Vector3[] corners = new Vector3[4];
        faceRect.GetWorldCorners(corners);
        // Dividing the world corners by the prefab's scale gives the face size at scale 1; corners
        // 0 to 1 span the height and 1 to 2 the width.
        float cardWidthNative = (corners[2] - corners[1]).magnitude / objScale;
        float cardHeightNative = (corners[1] - corners[0]).magnitude / objScale;

        // The camera-to-card distance is taken along world Y. The camera must be above the host,
        // or hostZ is not positive and the fallbacks stay.
        float hostZ = cam.transform.position.y - transform.position.y;

        if (cardWidthNative <= 0f || cardHeightNative <= 0f || hostZ <= 0f) return;

        // Visible height at distance d is 2·d·tan(fov/2). For d 10 and fov 60° this is about
        // 11.55, and an aspect of 16/9 gives a width of about 20.53.
        float frustumH = 2f * hostZ * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float frustumW = frustumH * cam.aspect;
        // With those numbers and a 1 × 1.4 face, height allows 0.43·11.55/1.4 ≈ 3.55 and width
        // allows 0.67·20.53/1 ≈ 13.75, so restScale is 3.55.
        restScale = Mathf.Min(RestShareOfHeight * frustumH / cardHeightNative, RestShareOfWidth * frustumW / cardWidthNative);
        // The lift and the later offsets are divided by the host's lossy scale, because they are
        // applied as local positions under a scaled parent.
        liftLocal = hostZ * 0.07407409f / packScale;
        restHalfHeightLocal = cardHeightNative * restScale * 0.5f / packScale;
        // The exit distance is half the visible width plus one scaled card width, so the slide
        // carries the card past the frustum's edge.
        exitLocal = (frustumW * 0.5f + cardWidthNative * restScale) / packScale;
    }

    public void HideCard()
    {
        newIcon.SetActive(false);
        if (instantiatedCardPrefab != null)
        {
            // Slides right by exitLocal, then destroys the card and clears card. After that,
            // GetCardValue has no card to read.
            LeanTween.moveLocalX(instantiatedCardPrefab.gameObject, exitLocal, 0.22f).setEase(LeanTweenType.easeInQuad).setOnComplete(() =>
            {
                Destroy(instantiatedCardPrefab.gameObject);
                card = null;
            });
        }
    }

    public long GetCardValue()
    {
        // The price comes from the card's market data for the card's own state.
        return card.MarketData.GetPriceForState(card.State);
    }
}
