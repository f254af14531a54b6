using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Breathing on a card's ink: the card model's third material, property "_Ink".
///
/// <see cref="OnEnable"/> sets the ink to 7 and starts breathing: every ten to twenty seconds
/// the ink eases down to 0 over two seconds and, a few seconds later, back to 7 over five.
/// Tweens run on the model's GameObject, one LeanTween tween at a time.  <see cref="OnHover"/>
/// stops the breath and eases the ink to 0; <see cref="OnUnhover"/> eases it back to 7 and
/// resumes breathing.
/// </summary>
public class ImmortalInk : MonoBehaviour {

    [SerializeField] private Renderer cardModel;

    private static readonly int InkId = Shader.PropertyToID("_Ink");
    private int tweenID = -1;
    private Coroutine animInkCr;
    /// <summary>
    /// Index 2 of this list is the third material, which is the only one carrying the ink.
    /// </summary>
    private readonly List<Material> mats = new List<Material>(4); // reused — GetMaterials allocates a fresh list per call

    private void SetInk(float v) {
        cardModel.GetMaterials(mats);
        if (mats.Count > 2) mats[2].SetFloat(InkId, v);
    }
    // The ink as the model holds it right now — 7 when the slot is missing.
    private float GetInk() {
        cardModel.GetMaterials(mats);
        return mats.Count > 2 ? mats[2].GetFloat(InkId) : 7f;
    }

    public void OnEnable() {
        SetInk(7f);
        // SecureStart replaces any breathing coroutine already held in animInkCr.
        Coroutines.SecureStart(AnimInk(), ref animInkCr);
    }

    public void OnHover() {
        // Hover events can arrive while the component is disabled. Starting tweens or coroutines
        // then would outlive OnDisable's cleanup.
        if (!isActiveAndEnabled) { return; }
        Coroutines.SecureStop(ref animInkCr);
        // Only one ink tween may run at a time; a leftover tween would keep writing over this one.
        if (tweenID != -1) { LeanTween.cancel(tweenID); tweenID = -1; }
        // The tween starts from the current ink, so an interrupted breath eases on smoothly
        // without a jump.
        tweenID = LeanTween.value(cardModel.gameObject, value => SetInk(value), GetInk(), 0f, 1f)
            .setEase(LeanTweenType.easeOutQuad)
            .setOnComplete(() => tweenID = -1).uniqueId;
    }

    public void OnUnhover() {
        if (!isActiveAndEnabled) { return; }
        if (tweenID != -1) { LeanTween.cancel(tweenID); tweenID = -1; }
        tweenID = LeanTween.value(cardModel.gameObject, value => SetInk(value), GetInk(), 7f, 1f)
            .setEase(LeanTweenType.easeOutCubic)
            .setOnComplete(() => tweenID = -1).uniqueId;
        // Breathing resumes with a fresh 10–20 s wait, so the next breath never overlaps this 1 s
        // ease back.
        Coroutines.SecureStart(AnimInk(), ref animInkCr);
    }

    public void OnDisable() {
        Coroutines.SecureStop(ref animInkCr);
        if (tweenID != -1) { LeanTween.cancel(tweenID); tweenID = -1; }
    }

    /// <summary>Breathing: every 10–20s, ink down to 0 over two seconds, then after 3–5s back to 7 over five.</summary>
    private IEnumerator AnimInk() {
        // The loop checks activeSelf once per cycle, so it ends at most one wait after the object
        // is deactivated.
        while (gameObject.activeSelf) {
            yield return new WaitForSeconds(Random.Range(10f, 20f));
            if (tweenID != -1) { LeanTween.cancel(tweenID); tweenID = -1; }
            // The breath always starts from 7, which OnEnable and OnUnhover leave as the resting
            // value.
            tweenID = LeanTween.value(cardModel.gameObject, value => SetInk(value), 7f, 0f, 2f)
                .setEase(LeanTweenType.easeOutQuad)
                .setOnComplete(() => tweenID = -1).uniqueId;
            yield return new WaitForSeconds(Random.Range(3f, 5f));
            if (tweenID != -1) { LeanTween.cancel(tweenID); tweenID = -1; }
            tweenID = LeanTween.value(cardModel.gameObject, value => SetInk(value), 0f, 7f, 5f)
                .setEase(LeanTweenType.easeInQuart)
                .setOnComplete(() => tweenID = -1).uniqueId;
        }
    }
}
