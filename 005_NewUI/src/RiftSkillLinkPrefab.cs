/*
 * Draws a link between two skill nodes. SetColors builds a fully opaque two-key gradient from the
 * before colour to the after colour and tints the optional end-node images to match. While the
 * link is enabled, a lightning effect waits a random 2 to 20 s, shows for 1 s, then reschedules
 * itself. These tweens are tied to this gameObject, so OnDisable stops the loop.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using DG.Tweening;

public class RiftSkillLinkPrefab : MonoBehaviour
{
    /// <summary>
    /// Set in the inspector and exposed read-only through BeforeSkillID and AfterSkillID.
    /// </summary>
    [SerializeField] private int beforeSkillID = 0;
    [SerializeField] private int afterSkillID = 0;
    [SerializeField] private Gradient2 gradient = null;
    [SerializeField] private Image leftNodeImg = null;
    [SerializeField] private Image rightNodeImg = null;
    [SerializeField] private GameObject lightningFX = null;

    public int BeforeSkillID { get => beforeSkillID; }
    public int AfterSkillID { get => afterSkillID; }

    protected void OnEnable()
    {
        ShowLightning();
    }

    private void ShowLightning()
    {
        if (lightningFX == null)
            return;

        // Cancelling first keeps repeated OnEnable calls from stacking several lightning loops.
        LeanTween.cancel(this.gameObject);
        lightningFX.SetActive(false);

        if (this != null && this.gameObject != null && lightningFX != null)
        {
            LeanTween.delayedCall(this.gameObject, Random.Range(2f, 20f), () =>
            {
                lightningFX.SetActive(true);
                LeanTween.delayedCall(this.gameObject, 1f, () =>
                {
                    lightningFX.SetActive(false);
                    ShowLightning();
                });
            });
        }
    }

    protected void OnDisable()
    {
        LeanTween.cancel(this.gameObject);
    }

    #region Raw
    public void SetColors(Color beforeColor, Color afterColor)
    {
        // Two keys at times 0 and 1 give a straight blend. For example, the midpoint of the link
        // is halfway between the two colours.
        GradientColorKey[] gradientColorKey = new GradientColorKey[2];
        GradientAlphaKey[] gradientAlphaKey = new GradientAlphaKey[2];

        gradientColorKey[0].color = beforeColor;
        gradientColorKey[0].time = 0f;
        gradientColorKey[1].color = afterColor;
        gradientColorKey[1].time = 1f;

        gradientAlphaKey[0].alpha = 1f;
        gradientAlphaKey[0].time = 0f;
        gradientAlphaKey[1].alpha = 1f;
        gradientAlphaKey[1].time = 1f;

        Gradient g = new Gradient();
        g.SetKeys(gradientColorKey, gradientAlphaKey);
        gradient.EffectGradient = g;

        if (leftNodeImg != null)
            leftNodeImg.color = beforeColor;
        if (rightNodeImg != null)
            rightNodeImg.color = afterColor;
    }
    #endregion
}
