using System.Collections;
using UnityEngine;

// Global shader parameters driving the ambient life of the 3D presentation layer:
// an ambient level, and an impact ripple radiating from a world position. Begin and
// End switch the ambience on and off with the battle layer.
public static class RiftAmbience
{
    private static readonly int AmbientId = Shader.PropertyToID("_URRiftAmbient");
    private static readonly int ImpactPosId = Shader.PropertyToID("_URRiftImpactPos");
    private static readonly int ImpactParamsId = Shader.PropertyToID("_URRiftImpactParams");

    private const float RippleSeconds = 0.6f;
    private static Coroutine ripple;

    public static void Begin()
    {
        // Reduced switches the ambience off fully, unlike the 30% that applies to amplitudes. The
        // level is clamped because the product can exceed 1, for example 0.7 × 1.35 = 0.945 and 1
        // × 2 = 2.
        float level = RiftMotionSettings.Reduced ? 0f : RiftMotionSettings.Current.AmbientIntensity * RiftMotionSettings.Current.GlobalIntensity;
        Shader.SetGlobalFloat(AmbientId, Mathf.Clamp01(level));
        Shader.SetGlobalVector(ImpactParamsId, Vector4.zero);
    }

    public static void End()
    {
        // Ripples run as coroutines on RiftScene, so without a scene instance there is nothing to
        // stop; the handle is dropped anyway.
        if (ripple != null && RiftScene.Instance != null) RiftScene.Instance.StopCoroutine(ripple);
        ripple = null;
        Shader.SetGlobalFloat(AmbientId, 0f);
        Shader.SetGlobalVector(ImpactParamsId, Vector4.zero);
    }

    // An impact ripple radiating across the opaque surfaces from a world position.
    public static void Impact(Vector3 worldPos, float strength)
    {
        if (RiftMotionSettings.Reduced || RiftScene.Instance == null) return;
        float s = strength * RiftMotionSettings.Current.ImpactAmplitude * RiftMotionSettings.Current.GlobalIntensity;
        // A negligible strength skips the ripple, and a negative strength is skipped too.
        if (s <= 0.01f) return;
        Shader.SetGlobalVector(ImpactPosId, worldPos);
        // Only one ripple runs at a time: a new impact restarts it from the new position.
        if (ripple != null) RiftScene.Instance.StopCoroutine(ripple);
        ripple = RiftScene.Instance.StartCoroutine(Ripple(s));
    }

    private static IEnumerator Ripple(float strength)
    {
        // Runs on unscaled time so the ripple keeps playing through hit-stop and pause.
        float t0 = Time.unscaledTime;
        while (Time.unscaledTime - t0 < RippleSeconds)
        {
            float age = Time.unscaledTime - t0;
            // x carries the ripple's age in seconds, from 0 up to 0.6, and y its strength. Zeroing
            // both at the end clears the effect.
            Shader.SetGlobalVector(ImpactParamsId, new Vector4(age, strength, 0f, 0f));
            yield return null;
        }
        Shader.SetGlobalVector(ImpactParamsId, Vector4.zero);
        ripple = null;
    }
}
