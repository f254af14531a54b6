/*
 * Holds the tuning for the KO boomerang effect as a ScriptableObject: phase durations in
 * milliseconds, path curvatures and easing curves, logo size and spin, energy colours, impact
 * debris, screen shake and sound names. LoadOrDefault returns the asset from Resources or a fresh
 * instance carrying these field initializers. Active turns the Auto quality into a concrete level
 * from the game's tiers. TotalMs and ImpactAtMs sum the phase fields, so lengthening any earlier
 * phase pushes back every later point on the timeline.
 */
using NewUI;
using UnityEngine;

// Tuning of the KO boomerang windup: the card's jersey logo charges up,
// launches clear of the card, flies at the rival as a glowing disc that
// hits the avatar hard, shatters, and comes back to snap onto the card.
// One asset per game; LoadOrDefault loads it, or uses the defaults below.
[CreateAssetMenu(menuName = "DalraRix/KO Boomerang Settings",
    fileName = "KOBoomerangSettings")]
public class KOBoomerangSettings : ScriptableObject
{
    /// <summary>
    /// Auto is the zero value and the field default, and only Auto is resolved through Active; the
    /// other three are returned unchanged.
    /// </summary>
    public enum Quality { Auto = 0, Low = 1, Standard = 2, High = 3 }

    [Header("VFX level")]
    public Quality QualityLevel = Quality.Auto;

    [Header("Phases (ms)")]
    [Range(0, 600)] public int ChargeMs = 170;
    [Range(0, 400)] public int DetachMs = 130;
    [Range(120, 800)] public int ThrowMs = 300;
    [Tooltip("The whole impact phase, the hit-stop included.")]
    [Range(80, 800)] public int ImpactMs = 260;
    [Tooltip("The logo stops dead on the avatar for this long: the weight of the blow.")]
    [Range(0, 200)] public int HitStopMs = 60;
    [Range(150, 900)] public int ReturnMs = 340;
    /// <summary>
    /// Last term of TotalMs: with the defaults the phases sum to 170+130+300+260+340+170 = 1370 ms,
    /// and ImpactAtMs is 170+130+300 = 600 ms.
    /// </summary>
    [Range(60, 500)] public int ReintegrateMs = 170;

    /// Total of the phases, windup and windback included.
    public int TotalMs =>
        ChargeMs + DetachMs + ThrowMs + ImpactMs + ReturnMs + ReintegrateMs;

    /// When the impact lands.
    public int ImpactAtMs => ChargeMs + DetachMs + ThrowMs;

    [Header("Paths")]
    [Tooltip("How far the throw bends sideways, as a share of the distance to the avatar.")]
    [Range(0f, 0.6f)] public float ThrowCurvature = 0.16f;
    [Tooltip("How wide the way back swings out, as a share of the distance.")]
    [Range(0f, 0.9f)] public float ReturnCurvature = 0.38f;
    [Tooltip("How far the logo carries on past the avatar after the hit, as a share of the distance.")]
    [Range(0f, 0.5f)] public float Overshoot = 0.14f;
    [Tooltip("Progress along the throw over its time: a fast, accelerating launch.")]
    public AnimationCurve ThrowEase = new AnimationCurve(
        new Keyframe(0f, 0f, 0.35f, 0.35f), new Keyframe(1f, 1f, 2.1f, 2.1f));
    [Tooltip("Progress along the way back over its time.")]
    public AnimationCurve ReturnEase = new AnimationCurve(
        new Keyframe(0f, 0f, 1.6f, 1.6f), new Keyframe(1f, 1f, 0.2f, 0.2f));

    [Header("Logo")]
    [Tooltip("The flying logo is never smaller than this on the HUD, in points.")]
    public float MinLogoSize = 64f;
    [Tooltip("Size of the detached logo, as a factor of its size on the card.")]
    [Range(1f, 3f)] public float MaxLogoScale = 1.7f;
    [Tooltip("Turns made on the way out.")] [Range(0f, 8f)] public float ThrowTurns = 2.6f;
    [Tooltip("Turns made on the way back, slowing down.")] [Range(0f, 6f)] public float ReturnTurns = 1.4f;
    [Tooltip("The logo's hard comics shadow once detached, in points.")]
    public float ReliefOffset = 4f;
    [Tooltip("How much the logo shakes while it charges, in points.")]
    public float ChargeVibration = 2.2f;

    [Header("Energy")]
    [Tooltip("Off: the colour below is used instead of the clan's.")]
    public bool UseClanColor = true;
    /// <summary>
    /// Read in place of the clan colour when UseClanColor is off.
    /// </summary>
    public Color EnergyColor = UITK.GlowGold;
    [Tooltip("The incandescent core the clan colour heats to.")]
    public Color HotColor = Color.Lerp(UITK.GlowGold, Color.white, 0.75f);
    [Range(0f, 2f)] public float GlowIntensity = 1f;
    [Tooltip("How long a stretch of the path the trail keeps, in ms.")]
    [Range(0, 400)] public int TrailMs = 150;
    [Tooltip("The trail's width at the logo, as a share of the logo's size.")]
    [Range(0f, 1.2f)] public float TrailWidth = 0.62f;

    [Header("Impact")]
    [Range(2, 40)] public int Fragments = 14;
    public float FragmentSpeed = 300f;
    public float FragmentGravity = 520f;
    [Tooltip("How long a fragment burns before it is gone, in ms.")]
    [Range(150, 1500)] public int BurnMs = 480;
    [Tooltip("The shock wave's reach, as a factor of the avatar's size.")]
    [Range(0.5f, 4f)] public float ShockwaveRadius = 1.7f;
    [Tooltip("How ragged the shock wave is.")]
    [Range(0f, 0.5f)] public float ShockwaveJag = 0.2f;
    [Tooltip("The flash's size, as a factor of the avatar's size.")]
    [Range(0.5f, 4f)] public float FlashSize = 2.1f;
    [Tooltip("Screen shake along the blow, in points (0 for none).")]
    public float ShakeIntensity = 11f;
    [Range(0, 800)] public int ShakeMs = 240;

    [Header("Sounds (SoundMng names; empty for silence)")]
    public string SfxCharge = "rift_perk_power_up";
    public string SfxDetach = "rift_card_switch";
    public string SfxSpin = "rift_vortex";
    public string SfxImpact = "round_sureshot_hit";
    [Tooltip("The arcade K.O. call, on the impact, as K.O.! slams in.")]
    public string SfxCall = "ko_call_arcade";
    public string SfxShatter = "card_hit_*";
    public string SfxReturn = "rift_vortex_opponent";
    public string SfxSnap = "rift_card_pick";

    /// Loaded from Resources when present, the defaults otherwise.
    public static KOBoomerangSettings LoadOrDefault()
    {
        // The path is relative to a Resources folder and carries no file extension.
        var s = Resources.Load<KOBoomerangSettings>("FX/KOBoomerangSettings");
        // The explicit null test uses Unity's object comparison; the fallback lives only in memory
        // and holds the default values.
        return s != null ? s : CreateInstance<KOBoomerangSettings>();
    }

    /// The resolved quality: an explicit setting wins, then the game's
    /// motion tier, the device and DesktopClass.
    public Quality Active
    {
        get
        {
            // An explicit level overrides every tier check below.
            if (QualityLevel != Quality.Auto) return QualityLevel;
            // Lacking either rich motion or a capable device gives Low before DesktopClass is ever
            // consulted.
            if (!QualityTier.RichMotion || !DimensionalTransitionManager.CapableDevice)
                return Quality.Low;
            // Capable but not desktop class lands on Standard; only desktop class reaches High.
            if (!QualityTier.DesktopClass) return Quality.Standard;
            return Quality.High;
        }
    }

    /// <summary>
    /// Adds an entry to the asset's context menu and passes this instance, so the preview runs with
    /// the values currently set in the inspector.
    /// </summary>
    [ContextMenu("Preview (Play mode)")]
    void PreviewFromInspector()
    {
        KOBoomerang.Preview(this);
    }
}
