using UnityEngine;

/// <summary>
/// A card of the fight brought up close, with its pillz box (own card to play now), its info box
/// (any other card) or, when watching a teammate's battle, the tip box. A tap beside it closes it
/// unless the HUD holds the tap.
/// </summary>
public class CardInBattleZoomedUI : MonoBehaviour
{
    [SerializeField] private InfoBoxUI infoBoxUI;
    [SerializeField] private PillzBoxUI pillzBoxUI;
    [SerializeField] private TeamBattleTipUI teamBattleTipUI;
    [SerializeField] private Transform zoomTarget;
    [SerializeField] private float zoomSeconds = 0.25f;

    private static CardPrefab zoomedCard;

    public TeamBattleTipUI TeamBattleTipUI { get { return teamBattleTipUI; } }
    public CardPrefab ZoomedCard { get { return zoomedCard; } }
    public Vector3 ZoomTargetWorld { get { return zoomTarget != null ? zoomTarget.position : transform.position; } }

    public float ZoomedCardHalfWidth
    {
        get
        {
            BoxCollider col = zoomedCard != null ? zoomedCard.GetComponent<BoxCollider>() : null;
            return col != null ? col.size.x * col.transform.lossyScale.x * 0.5f : 0f;
        }
    }

    public static bool IsZoomed(CardPrefab cP) { return cP != null && zoomedCard == cP; }

    public bool IsInfoOrPillzboxOpen()
    {
        return infoBoxUI != null && infoBoxUI.gameObject.activeSelf || pillzBoxUI != null && pillzBoxUI.gameObject.activeSelf;
    }

    public void OpenZoom(CardPrefab cP)
    {
        Battle battle = BattleMng.Instance.CurrentBattle;
        if (cP == null || cP.CardInBattle == null || battle == null) return;
        if (zoomedCard != null) CloseZoomNow();

        zoomedCard = cP;
        CardPrefab.Selected = cP;
        gameObject.SetActive(true);
        SoundMng.Instance.PlaySFX("battle_card_zoom");
        cP.MoveTo(ZoomTargetWorld, zoomSeconds, LeanTweenType.easeOutQuad);

        CardInBattle card = cP.CardInBattle;
        bool ownBattle = battle.Player.ID == PlayerMng.Instance.Player.ID;
        if (ownBattle && card.IsPlayerCard && card.RoundPlayed < 0 && !battle.HasPlayerPlayedThisRound() && !BattleMng.Instance.IsPlayCardLocked)
            pillzBoxUI.Show(cP);
        else if (!ownBattle && battle.IsTeamBattle && card.IsPlayerCard && card.RoundPlayed < 0)
            teamBattleTipUI.Show(card.PosInBattle);
        else
            infoBoxUI.Show(card);
    }

    public void OnInfoBox()
    {
        if (zoomedCard == null) return;
        if (pillzBoxUI.gameObject.activeSelf) pillzBoxUI.Hide();
        infoBoxUI.Show(zoomedCard.CardInBattle);
    }

    /// <summary>The scene's tap-away target.</summary>
    public void OnClickAway()
    {
        if (!NewUI.FightHud.ShouldBlockLegacyZoomClose()) CloseZoom(false);
    }

    /// <summary>
    /// played: the card was just played, the pillz box keeps its bet on screen.
    /// </summary>
    public void CloseZoom(bool played)
    {
        Close(played, zoomSeconds);
    }

    public void CloseZoomNow()
    {
        Close(false, 0f);
    }

    private void Close(bool played, float seconds)
    {
        CardPrefab card = zoomedCard;
        zoomedCard = null;
        if (CardPrefab.Selected == card) CardPrefab.Selected = null;
        if (pillzBoxUI != null && pillzBoxUI.gameObject.activeSelf) pillzBoxUI.Hide(played);
        if (infoBoxUI != null && infoBoxUI.gameObject.activeSelf) infoBoxUI.Hide();
        if (teamBattleTipUI != null && teamBattleTipUI.gameObject.activeSelf) teamBattleTipUI.Hide();
        if (card != null) card.ResetPosAndRot(seconds, LeanTweenType.easeOutQuad);
        gameObject.SetActive(false);
    }
}
