using System;
using UnityEngine;

/// <summary>
/// This is the 3D pack shown when rewards appear. It slides in, tears open through blend shapes,
/// and slides away.
/// </summary>
public class CardPackInRewardsPrefab : MonoBehaviour
{
    [SerializeField] protected SkinnedMeshRenderer packMeshRenderer;
    [SerializeField] protected ParticleSystem sliceParticles;

    private const float OFF_SCREEN_Y = -50f;
    private const float REST_Y = -11.75f;
    private const float TEAR_TIME = 0.5f;

    /// <summary>
    /// The rest height starts at REST_Y. CenterOnCameraAxis may replace it, and later OnEnable
    /// calls slide to that value.
    /// </summary>
    float restY = REST_Y;

    public void OnEnable()
    {
        // Place it fully off screen.
        packMeshRenderer.transform.localPosition = new Vector3(0, OFF_SCREEN_Y, 0f);
        // And then animate it to rest y position.
        LeanTween.moveLocalY(packMeshRenderer.gameObject, restY, 1.0f).setEase(LeanTweenType.easeOutQuart);
        // Reset slide value
        SetSlideValue(0);
    }

#region Helpers

    public Renderer PackRenderer
    {
        get { return packMeshRenderer; }
    }
    
    /// <summary>
    /// Sets the main texture of the pack material.
    /// </summary>
    /// <param name="texture"></param>
    public void SetTexture(Texture texture)
    {
        packMeshRenderer.materials[0].SetTexture("_MainTex", texture);
    }

    /// <summary>
    /// Sets the first blend shape weight to the slide value multiplied by 20.
    /// </summary>
    /// <param name="slideValue"></param>
    public void SetSlideValue(float slideValue)
    {
        // slideValue is scaled by 20, so a value of 5 reaches a full blend shape weight of 100.
        // Slice particles show only while the value is at most 0.05.
        packMeshRenderer.SetBlendShapeWeight(0, slideValue * 20);
        sliceParticles.gameObject.SetActive(slideValue <= 0.05f);
    }

    /// <summary>
    /// The tear starts from the current weight so it does not jump. The slide-out starts after
    /// 0.3s, which overlaps the 0.5s tear, and onComplete fires when the slide ends.
    /// </summary>
    public void OnFinishOpenPack(Action onComplete)
    {
        var weight1 = packMeshRenderer.GetBlendShapeWeight(0);
        // FIRST: make flap flare up so reveal is completely.
        LeanTween.value(gameObject, value =>
        {
            packMeshRenderer.SetBlendShapeWeight(0, value);
            packMeshRenderer.SetBlendShapeWeight(1, value);
        }, weight1, 100, TEAR_TIME);
        // AND THEN slide it up.
        LeanTween.moveLocalY(packMeshRenderer.gameObject, OFF_SCREEN_Y, 0.75f)
            .setDelay(0.3f).setEase(LeanTweenType.easeInOutQuad).setOnComplete(onComplete);
    }

    /// <summary>
    /// Center the card pack renderer along the camera axis.
    /// </summary>
    /// <param name="cam"></param>
    public void CenterOnCameraAxis(Camera cam)
    {
        if (cam == null || packMeshRenderer == null) {
            return;
        }

        Transform renderTransform = packMeshRenderer.transform;
        if (renderTransform.parent == null) {
            return;
        }

        // get the depth offset between the renderer's bounds center and its transform
        float distanceToBack = packMeshRenderer.bounds.center.z - renderTransform.position.z;
        Vector3 worldPosition = new Vector3(renderTransform.position.x, renderTransform.position.y, cam.transform.position.z - distanceToBack);
        
        // Use the transform's parent, since we are using a localPosition.
        float cardRestY = renderTransform.parent.InverseTransformPoint(worldPosition).y;
        restY = cardRestY;

        // Cancel any animations currently being done on the card pack. Since Unity sees the GameObject Transform's
        // localPosition.y and the 3D model's blend shape at 0, by default the model would be centered visually in whatever
        // location the Transform's localPosition.y is already at. However, the tearing animation has been designed to
        // start with the model on screen. Instead, we want to to slide onto the screen at the end of the animation so
        // that it doesn't look like the pack gets "stretched" in the beginning.
        LeanTween.cancel(packMeshRenderer.gameObject);
        // The pack restarts from below the screen, so the tear animation always begins after the
        // slide-in instead of mid-motion.
        renderTransform.localPosition = new Vector3(0, OFF_SCREEN_Y, 0f);

        LeanTween.moveLocalY(packMeshRenderer.gameObject, cardRestY, 1.0f).setEase(LeanTweenType.easeOutQuart);
    }
#endregion
}
