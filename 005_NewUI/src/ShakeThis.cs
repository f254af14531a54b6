/*
 * Shake jitters the object in x and y with a strength that falls linearly to zero. The end of the
 * shake or OnDisable puts it back at rest.
 */
using UnityEngine;

/// <summary>
/// Shakes the object around its place: the offset fades out over the duration.
/// </summary>
public class ShakeThis : MonoBehaviour
{
    private Vector3 restPosition;
    private float amount;
    private float duration;
    private float elapsed;
    private bool shaking;

    public void Shake(float amount, float duration)
    {
        // Rest is taken only when idle, so a shake started mid-shake keeps the true rest rather
        // than the displaced spot.
        if (!shaking) restPosition = transform.localPosition;
        this.amount = amount;
        this.duration = Mathf.Max(0.01f, duration);
        elapsed = 0f;
        shaking = true;
    }

    private void Update()
    {
        if (!shaking) return;
        elapsed += Time.deltaTime;
        if (elapsed >= duration)
        {
            shaking = false;
            transform.localPosition = restPosition;
            return;
        }
        // Example: amount 0.2 over 0.5 s gives strength 0.1 at 0.25 s.
        float strength = amount * (1f - elapsed / duration);
        transform.localPosition = restPosition + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * strength;
    }

    private void OnDisable()
    {
        if (shaking) transform.localPosition = restPosition;
        shaking = false;
    }
}
