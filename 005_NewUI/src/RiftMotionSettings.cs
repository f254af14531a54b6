/*
 * Holds the amplitudes, durations and spring constants that the card, number and ambience
 * presenters read through Current, Amp and Reduced. Choosing a preset in the inspector makes
 * OnValidate overwrite every tuned value with it once; later hand edits survive until the preset
 * changes again.
 */
using NewUI;
using UnityEngine;

// The motion layer's master tune. Created in the editor (DalraRix ▸ Rift
// Motion Settings) and loaded from Resources. Every presenter reads Current when it
// starts, so changed values land on the next event.
[CreateAssetMenu(fileName = "RiftMotionSettings", menuName = "DalraRix/Rift Motion Settings")]
public class RiftMotionSettings : ScriptableObject
{
    /// <summary>
    /// Path under a Resources folder, without extension, from which Current loads the asset.
    /// </summary>
    public const string ResourcePath = "Rift/RiftMotionSettings";
    private static RiftMotionSettings current;

    [Header("Preset")]
    [Tooltip("Picking a preset fills every value below with it; each can still be tuned by hand after.")]
    public Preset ActivePreset = Preset.Standard;
    /// <summary>
    /// Remembers the preset last written into the fields, so OnValidate only reapplies when
    /// ActivePreset differs from it and hand-tuned values are not reset on every inspector edit.
    /// </summary>
    [SerializeField, HideInInspector] private Preset appliedPreset = Preset.Standard;

    [Header("Global")]
    [Tooltip("Scales every motion amplitude at once. 0 switches the motion layer off.")]
    [Range(0f, 2f)] public float GlobalIntensity = 1f;
    /// <summary>
    /// RiftCardMotion divides the spring frequency by this, floored at 0.5, and the pop and number
    /// animations multiply their lengths by it.
    /// </summary>
    [Tooltip("Scales every duration (above 1 = slower). The fight's own timing is never stretched.")]
    [Range(0.5f, 2f)] public float DurationScale = 1f;

    /// <summary>
    /// The lift is rescaled by Screen.height / 1080, so 8 px becomes about 10.7 px on a
    /// 1440-pixel-tall screen.
    /// </summary>
    [Header("Cards: hover")]
    [Tooltip("Lift on hover, in pixels at a 1080p reference height.")]
    [Range(0f, 16f)] public float HoverLiftPx = 8f;
    [Range(1f, 1.1f)] public float HoverScale = 1.05f;
    [Tooltip("Lean towards the pointer, in degrees.")]
    [Range(0f, 6f)] public float MaxTiltDeg = 3f;

    [Header("Cards: selection")]
    [Range(1f, 1.15f)] public float SelectPopScale = 1.08f;
    [Range(1f, 1.1f)] public float SelectRestScale = 1.04f;
    /// <summary>
    /// RiftCardMotion holds SelectPopScale until this many seconds, times DurationScale, have
    /// passed since selection, then springs to SelectRestScale.
    /// </summary>
    [Tooltip("How long the pop holds its peak before settling, in seconds.")]
    [Range(0.02f, 0.2f)] public float SelectPopSeconds = 0.07f;

    /// <summary>
    /// Used as the spring's omega and zeta: acceleration is omega squared times the distance to the
    /// target, minus 2 times zeta times omega times velocity.
    /// </summary>
    [Header("Springs")]
    [Tooltip("Stiffness: higher answers faster. 22 settles in roughly 150 ms.")]
    [Range(8f, 40f)] public float SpringFrequency = 22f;
    [Tooltip("Below 1 overshoots: the rebound. 1 lands without any.")]
    [Range(0.3f, 1f)] public float SpringDamping = 0.6f;

    [Header("Impacts")]
    [Range(0f, 2f)] public float ImpactAmplitude = 1f;
    [Tooltip("Local hit-stop on the two cards of a lane, in seconds.")]
    [Range(0f, 0.12f)] public float HitStopSeconds = 0.06f;
    [Range(0f, 1f)] public float FlashIntensity = 0.7f;
    [Range(0f, 2f)] public float ShakeIntensity = 1f;

    /// <summary>
    /// A Pop peaks at 1 + (NumberPopScale - 1) × strength × Amp, which is 1.3 with defaults and
    /// full strength.
    /// </summary>
    [Header("Numbers and gauges")]
    [Range(1f, 1.6f)] public float NumberPopScale = 1.3f;
    [Range(0.5f, 2f)] public float GaugeSpeed = 1f;

    [Header("Ambience")]
    [Range(0f, 1f)] public float AmbientIntensity = 0.5f;

    // The three presets: each fills every value above.
    public enum Preset { Subtle, Standard, Arcade }

    /// <summary>
    /// Overwrites every tuned field except ActivePreset and appliedPreset, so calling it directly
    /// leaves the inspector's preset unchanged. The default branch holds the Standard values, which
    /// match the field initialisers.
    /// </summary>
    public void Apply(Preset p)
    {
        switch (p)
        {
            case Preset.Subtle:
                GlobalIntensity = 0.6f; DurationScale = 1.1f;
                HoverLiftPx = 5f; HoverScale = 1.03f; MaxTiltDeg = 2f;
                SelectPopScale = 1.05f; SelectRestScale = 1.03f;
                SpringFrequency = 20f; SpringDamping = 0.75f;
                ImpactAmplitude = 0.6f; HitStopSeconds = 0.05f;
                FlashIntensity = 0.4f; ShakeIntensity = 0.5f;
                NumberPopScale = 1.15f; GaugeSpeed = 0.9f;
                AmbientIntensity = 0.25f;
                break;
            case Preset.Arcade:
                GlobalIntensity = 1.35f; DurationScale = 0.85f;
                HoverLiftPx = 10f; HoverScale = 1.06f; MaxTiltDeg = 3f;
                SelectPopScale = 1.1f; SelectRestScale = 1.05f;
                SpringFrequency = 26f; SpringDamping = 0.45f;
                ImpactAmplitude = 1.4f; HitStopSeconds = 0.08f;
                FlashIntensity = 0.9f; ShakeIntensity = 1.4f;
                NumberPopScale = 1.45f; GaugeSpeed = 1.3f;
                AmbientIntensity = 0.7f;
                break;
            default:
                GlobalIntensity = 1f; DurationScale = 1f;
                HoverLiftPx = 8f; HoverScale = 1.05f; MaxTiltDeg = 3f;
                SelectPopScale = 1.08f; SelectRestScale = 1.04f;
                SpringFrequency = 22f; SpringDamping = 0.6f;
                ImpactAmplitude = 1f; HitStopSeconds = 0.06f;
                FlashIntensity = 0.7f; ShakeIntensity = 1f;
                NumberPopScale = 1.3f; GaugeSpeed = 1f;
                AmbientIntensity = 0.5f;
                break;
        }
    }

    private void OnValidate()
    {
        // Validation runs on any field change; this guard limits the overwrite to real preset
        // switches.
        if (ActivePreset == appliedPreset) return;
        appliedPreset = ActivePreset;
        Apply(ActivePreset);
    }

    // Resolved lazily, once; without an asset, a Standard instance is created.
    public static RiftMotionSettings Current
    {
        get
        {
            if (current != null) return current;
            current = Resources.Load<RiftMotionSettings>(ResourcePath);
            // Without an asset, the fallback is an in-memory instance with Standard values, cached
            // like a loaded asset.
            if (current == null)
            {
                current = CreateInstance<RiftMotionSettings>();
                current.Apply(Preset.Standard);
            }
            return current;
        }
    }

    // Accessibility: with fight animations disabled, amplitudes drop to 30% everywhere,
    // without turning the motion layer off outright (use GlobalIntensity 0).
    public static bool Reduced
    {
        // Checked on every access rather than cached; false while no settings manager exists, so
        // motion then runs at full amplitude.
        get { return SettingsMng.Instance != null && !SettingsMng.Instance.CurrentEnableFightAnimations; }
    }

    // Combined scale every presenter multiplies its amplitudes by.
    public static float Amp { get { return Current.GlobalIntensity * (Reduced ? 0.3f : 1f); } }
}
