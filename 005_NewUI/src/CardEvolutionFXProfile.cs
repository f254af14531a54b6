/*
 * Holds the tuning values of the evolution effect as a ScriptableObject. LoadOrDefault finds the
 * asset in Resources or falls back to an in-memory instance that carries the field defaults below.
 * Apply copies the values into the effect material as shader properties and quality keywords.
 * Resolve turns Auto into a concrete tier from the current platform and memory each time Apply
 * runs. ClimaxAt and the two curves are read by the controller every frame instead of being passed
 * through Apply.
 */
using UnityEngine;

/// <summary>
/// Every knob of the evolution effect. One asset holds the values; whoever tunes
/// the effect works on this, not on the code. The platform tier resolves at play
/// time from the requested regime and the current platform.
/// </summary>
[CreateAssetMenu(menuName = "DalraRix/Card Evolution FX Profile", fileName = "CardEvolutionFXProfile")]
public class CardEvolutionFXProfile : ScriptableObject
{
    /// <summary>
    /// Auto is only a setting; Resolve never returns it.
    /// </summary>
    public enum Quality { Auto, High, Medium, Low }

    public float RandomSeed;

    /// <summary>
    /// [Min] and [Range] limit only inspector edits; the controller applies its own 0.3 s floor to
    /// the duration.
    /// </summary>
    [Header("Timeline")]
    [Min(0.3f)] public float EvolutionDuration = 1.2f;
    [Range(0.3f, 0.9f), Tooltip("Share of the timeline where the art changes and the Ascension event fires (0.72 s of 1.2).")]
    public float ClimaxAt = 0.6f;
    [Range(0.2f, 4f)] public float DissipationSpeed = 1.2f;
    /// <summary>
    /// Sampled with normalized progress, not seconds. Its highest key, 1.25 at 0.6, lines up with
    /// the default ClimaxAt, so intensity peaks when the climax fires.
    /// </summary>
    [Tooltip("Intensity over the normalized timeline (charging, power up, ascension, afterglow).")]
    public AnimationCurve IntensityCurve = new AnimationCurve(
        new Keyframe(0f, 0.6f), new Keyframe(0.194f, 0.75f), new Keyframe(0.528f, 1.05f),
        new Keyframe(0.6f, 1.25f), new Keyframe(0.667f, 1.0f), new Keyframe(1f, 0.8f));
    /// <summary>
    /// Also sampled with normalized progress; its 1.8 peak likewise sits at 0.6.
    /// </summary>
    [Tooltip("Speed of the flows over the normalized timeline.")]
    public AnimationCurve SpeedCurve = new AnimationCurve(
        new Keyframe(0f, 0.5f), new Keyframe(0.194f, 0.7f), new Keyframe(0.528f, 1.4f),
        new Keyframe(0.6f, 1.8f), new Keyframe(1f, 0.6f));

    [Header("Colours")]
    public Color PrimaryEnergyColor = new Color(0.62f, 0.18f, 1f, 1f);
    public Color DeepEnergyColor = new Color(0.22f, 0.03f, 0.42f, 1f);
    public Color PeakEnergyColor = new Color(0.96f, 0.88f, 1f, 1f);
    [Range(0f, 1f)] public float SecondaryColorInfluence = 0.55f;

    [Tooltip("Where the illustration sits on the card, in card uv (x, y from the bottom left, width, height).")]
    public Vector4 IllustrationRect = new Vector4(0.08f, 0.34f, 0.84f, 0.58f);

    [Header("Energy")]
    [Range(0f, 4f)] public float EnergyIntensity = 0.9f;
    [Range(0f, 6f)] public float EnergySpeed = 1.6f;
    [Range(0.2f, 4f)] public float EnergyDensity = 1.3f;
    /// <summary>
    /// Sent to the shader as a four-component vector with z and w set to zero.
    /// </summary>
    public Vector2 EnergyDirection = Vector2.up;
    [Range(0.5f, 12f)] public float NoiseScale = 4.5f;
    [Range(0.2f, 4f)] public float FilamentThickness = 1f;

    [Header("Lightning")]
    [Range(0f, 4f)] public float LightningIntensity = 1.6f;
    [Range(1f, 16f)] public float LightningFrequency = 6f;

    [Header("Distortion, glow, aura")]
    [Range(0f, 0.08f)] public float DistortionStrength = 0.025f;
    [Range(0f, 4f)] public float GlowIntensity = 1.3f;
    [Range(0f, 4f)] public float AuraIntensity = 0.8f;
    /// <summary>
    /// Besides feeding the shader, this enlarges the controller's quad: 0.12 gives a factor of
    /// about 1.32, and the range maximum of 0.3 gives 2.5.
    /// </summary>
    [Range(0f, 0.3f)] public float AuraMargin = 0.12f;

    [Header("Climax")]
    [Range(0f, 4f)] public float ShockwaveIntensity = 1.5f;
    [Range(0.2f, 4f)] public float ShockwaveSpeed = 1.4f;
    [Range(0f, 3f)] public float FlashIntensity = 0.8f;

    [Header("Platform and comfort")]
    public Quality QualityLevel = Quality.Auto;
    [Tooltip("Gentler flashes for players who prefer them (also read from the player's setting).")]
    public bool ComfortMode;

    public static CardEvolutionFXProfile LoadOrDefault()
    {
        var p = Resources.Load<CardEvolutionFXProfile>("FX/CardEvolutionFXProfile");
        return p != null ? p : CreateInstance<CardEvolutionFXProfile>();
    }

    /// <summary>Auto picks by platform; editor work gets the full tier.</summary>
    public Quality Resolve()
    {
        // An explicit level is returned unchanged.
        if (QualityLevel != Quality.Auto)
        {
            return QualityLevel;
        }

        // WebGL builds get Medium regardless of memory.
        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            return Quality.Medium;
        }

        if (Application.isMobilePlatform)
        {
            // systemMemorySize is in megabytes: a 4096 MB device gets Medium, a 2048 MB one gets
            // Low.
            return SystemInfo.systemMemorySize >= 3000 ? Quality.Medium : Quality.Low;
        }

        return Quality.High;
    }

    public void Apply(Material m)
    {
        m.SetColor("_PrimaryEnergyColor", PrimaryEnergyColor);
        m.SetColor("_DeepEnergyColor", DeepEnergyColor);
        m.SetColor("_PeakEnergyColor", PeakEnergyColor);
        m.SetFloat("_SecondaryColorInfluence", SecondaryColorInfluence);
        m.SetVector("_PicRect", IllustrationRect);
        m.SetFloat("_EnergyIntensity", EnergyIntensity);
        m.SetFloat("_EnergySpeed", EnergySpeed);
        m.SetFloat("_EnergyDensity", EnergyDensity);
        m.SetVector("_EnergyDirection", EnergyDirection);
        m.SetFloat("_NoiseScale", NoiseScale);
        m.SetFloat("_FilamentThickness", FilamentThickness);
        m.SetFloat("_LightningIntensity", LightningIntensity);
        m.SetFloat("_LightningFrequency", LightningFrequency);
        m.SetFloat("_DistortionStrength", DistortionStrength);
        m.SetFloat("_GlowIntensity", GlowIntensity);
        m.SetFloat("_AuraIntensity", AuraIntensity);
        m.SetFloat("_AuraMargin", AuraMargin);
        m.SetFloat("_ShockwaveIntensity", ShockwaveIntensity);
        m.SetFloat("_ShockwaveSpeed", ShockwaveSpeed);
        m.SetFloat("_FlashIntensity", FlashIntensity);
        m.SetFloat("_EvolutionDuration", EvolutionDuration);
        m.SetFloat("_DissipationSpeed", DissipationSpeed);
        m.SetFloat("_RandomSeed", RandomSeed);
        // Comfort is on when the asset enables it or the stored player setting is 1; the shader
        // then receives 0, otherwise 1.
        m.SetFloat("_Comfort", ComfortMode || PlayerPrefs.GetInt("ur.fx.comfort", 0) == 1 ? 0f : 1f);

        // Both tier keywords are cleared first so a tier from an earlier Apply does not stay
        // enabled; High sets neither keyword.
        m.DisableKeyword("_EVO_LOW");
        m.DisableKeyword("_EVO_MEDIUM");
        switch (Resolve())
        {
            case Quality.Low:
                m.EnableKeyword("_EVO_LOW");
                break;

            case Quality.Medium:
                m.EnableKeyword("_EVO_MEDIUM");
                break;
        }
    }
}
