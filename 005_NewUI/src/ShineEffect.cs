/*
 * Loops a shine sweep on its object. Each cycle snaps to the start position and scale, tweens both
 * to their end values over duration with LeanTween, then waits delay plus up to randomDelay before
 * the next cycle. Enabling starts the loop, and disabling cancels the running tweens.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using System;

public class ShineEffect : MonoBehaviour
{
    protected void OnEnable()
    {
        Shine();
    }

    protected void OnDisable()
    {
        CancelShine();
    }

    [SerializeField] private Vector3 startPos;
    [SerializeField] private Vector3 endPos;
    [SerializeField] private Vector3 startSize;
    [SerializeField] private Vector3 endSize;
    [SerializeField] private float duration;
    [SerializeField] private float delay;
    [SerializeField] private float randomDelay;

    private int tweenID = -1;
    private int tweendID2 = -1;

    private void Shine()
    {
        // Also ends the loop when the delayed restart fires after the object was disabled or
        // destroyed.
        if (this == null || gameObject == null || !gameObject.activeInHierarchy)
        {
            return;
        }

        transform.localPosition = startPos;
        transform.localScale = startSize;
        // Clears earlier tweens so a restart never leaves two moves running on the object.
        CancelShine();

        tweendID2 = LeanTween.scale(gameObject, endSize, duration).setOnComplete(delegate
        {
            tweendID2 = -1;
        }).uniqueId;

        tweenID = LeanTween.moveLocal(gameObject, endPos, duration).setOnComplete(delegate
        {
            tweenID = -1;

            // Only the move tween schedules the next cycle; with delay 1 and randomDelay 0.5, the
            // pause falls between 1 and 1.5 s.
            LeanTween.delayedCall(randomDelay > 0f ? UnityEngine.Random.Range(delay, delay + randomDelay) : delay, delegate
            {
                Shine();
            });
        }).uniqueId;
    }

    private void CancelShine()
    {
        if (tweenID != -1)
        {
            LeanTween.cancel(tweenID);
            tweenID = -1;
        }
        if (tweendID2 != -1)
        {
            LeanTween.cancel(tweendID2);
            tweendID2 = -1;
        }
    }
}
