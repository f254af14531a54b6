using TMPro;
using UnityEngine;

/// <summary>
/// A lane marker between the two rift hands: the player's chance to win the lane, then the lane's
/// result after the fight. A rate below 0 is hidden by the weather.
/// </summary>
public class MiddleWinratePrefab : MonoBehaviour
{
    [SerializeField] private TextMeshPro rateText;
    [SerializeField] private GameObject topArrows;
    [SerializeField] private GameObject wonMark;
    [SerializeField] private GameObject lostMark;

    private Vector3 restLocal;
    private bool restKnown;
    private bool masked;

    public int LastRate { get; private set; }
    public bool IsWinrateHidden { get { return LastRate < 0; } }
    public bool IsResolved { get; private set; }
    public bool Won { get; private set; }
    public Vector3 LaneWorldPos { get { return transform.position; } }

    private void Rest()
    {
        if (!restKnown) { restLocal = transform.localPosition; restKnown = true; }
    }

    public void SetWinrate(int rate, int lane)
    {
        Rest();
        LastRate = rate;
        IsResolved = false;
        if (wonMark != null) wonMark.SetActive(false);
        if (lostMark != null) lostMark.SetActive(false);
        if (rateText != null) rateText.text = IsWinrateHidden ? "?" : rate + "%";
    }

    /// <summary>
    /// Masked: the HUD draws the lanes, the 3D text stays hidden.
    /// </summary>
    public void SetMasked(bool masked)
    {
        this.masked = masked;
        if (rateText != null) rateText.gameObject.SetActive(!masked);
    }

    public void Show(bool hideTopArrows)
    {
        Rest();
        LeanTween.cancel(gameObject);
        transform.localPosition = restLocal;
        gameObject.SetActive(true);
        if (topArrows != null) topArrows.SetActive(!hideTopArrows && !masked);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void ShowResult(bool won)
    {
        IsResolved = true;
        Won = won;
        if (masked) return;
        if (wonMark != null) wonMark.SetActive(won);
        if (lostMark != null) lostMark.SetActive(!won);
    }

    /// <summary>Slides the marker by a local offset from its place.</summary>
    public void MoveTo(Vector3 offset)
    {
        Rest();
        LeanTween.moveLocal(gameObject, restLocal + offset, 0.3f).setEase(LeanTweenType.easeOutQuad);
    }
}
