/*
 * Holds the tunable values of the ultra finisher effect as a ScriptableObject asset. These cover
 * the phase lengths and derived timeline marks, path shapes and easing, the projectile, energy,
 * impact, destruction, screen wave, one-shot, arena, aftermath, heat shader and sound names.
 * LoadOrDefault returns the asset from Resources when one exists, and otherwise one shared
 * instance built from the field defaults. Active turns the chosen quality level into a concrete
 * one, resolving Auto from the device tier. The timeline properties add the phase lengths in
 * order, so changing any phase shifts every later mark.
 */
using NewUI;
using UnityEngine;

/// <summary>
/// Every knob of the ULTRA FINISHER: the phases and durations, the paths, the energy,
/// the destruction, the wave, the aftermath, the sounds and the level of effects.
/// One asset per setup, under Resources/FX, and a fallback built in code so the effect
/// never dies on a missing file.
/// </summary>
[CreateAssetMenu(menuName = "DalraRix/Ultra Finisher Settings", fileName = "UltraFinisherSettings")]
public class UltraFinisherSettings : ScriptableObject
{
    /// <summary>
    /// Auto is a request, not a level: Active always resolves it to Low, Standard or High.
    /// </summary>
    public enum Quality { Auto, Low, Standard, High }

    [Header("VFX level")]
    public Quality QualityLevel = Quality.Auto;

    /// <summary>
    /// Cached so that every call made without an asset gets the same instance built from the field
    /// initialisers, rather than a new one each time.
    /// </summary>
    private static UltraFinisherSettings fallback;

    //--- timeline ---------------------------------------------------------------

    public int StrikeAtMs => OverchargeMs;
    public int ImpactAtMs => OverchargeMs + StrikeMs;
    public int DestructionAtMs => ImpactAtMs + ImpactFrameMs;
    public int AftermathAtMs => DestructionAtMs + DestructionMs;
    public int TotalMs => AftermathAtMs + AftermathMs;

    /// <summary>
    /// Callers get either the project's asset or the shared fallback, never null.
    /// </summary>
    public static UltraFinisherSettings LoadOrDefault()
    {
        // The asset is looked up on every call; only the fallback is cached.
        UltraFinisherSettings loaded = Resources.Load<UltraFinisherSettings>("FX/UltraFinisherSettings");
        if (loaded != null) return loaded;

        if (fallback == null) fallback = CreateInstance<UltraFinisherSettings>();
        return fallback;
    }

    /// <summary>
    /// The level the run is rendered at: the forced one, otherwise the best the
    /// device can give.
    /// </summary>
    public Quality Active
    {
        get
        {
            // A forced level wins. Under Auto, a device lacking rich motion or failing the
            // capability check gets Low, one that is not desktop class gets Standard, and only a
            // capable desktop-class device gets High.
            if (QualityLevel != Quality.Auto) return QualityLevel;
            if (!QualityTier.RichMotion || !DimensionalTransitionManager.CapableDevice) return Quality.Low;
            if (!QualityTier.DesktopClass) return Quality.Standard;
            return Quality.High;
        }
    }

    [ContextMenu("Preview (Play mode)")]
    void PreviewFromInspector()
    {
        // Runs the effect's preview with this asset's current values.
        UltraFinisher.Preview(this, null, false);
    }

    //--- timeline -------------------------------------------------------------

    [Header("Phases (ms) — 400 + 250 + 80 + 500 + 600 = 1830")]
    [Range(150, 1000)] public int OverchargeMs = 400;
    [Tooltip("The dead stop at the end of the overcharge, inside it, before the launch.")]
    [Range(0, 200)] public int SuspendMs = 60;
    [Range(100, 600)] public int StrikeMs = 250;
    [Tooltip("The impact frame: the hit-stop, the black and white panel, the compression and the cracks.")]
    [Range(30, 300)] public int ImpactFrameMs = 80;
    [Range(200, 1200)] public int DestructionMs = 500;
    [Range(300, 1400)] public int AftermathMs = 600;
    [Range(0.4f, 0.9f), Tooltip("Share of the aftermath the logo spends flying back; the rest is the snap into the card.")]
    public float ReturnShare = 0.72f;

    [Header("Paths")]
    [Range(0f, 0.6f), Tooltip("How far the strike bends sideways, as a share of the distance to the avatar.")]
    public float StrikeCurvature = 0.20f;
    [Range(0f, 1.2f), Tooltip("How wide the way back swings out, as a share of the distance.")]
    public float ReturnCurvature = 0.62f;
    [Range(0f, 0.6f), Tooltip("How far the logo is thrown back out of the explosion before it turns home, as a share of the distance.")]
    public float ReboundOut = 0.22f;
    [Tooltip("Progress along the strike over its time: a brutal, accelerating launch.")]
    public AnimationCurve StrikeEase = new AnimationCurve(
        new Keyframe(0f, 0f, 0.15f, 0.15f), new Keyframe(1f, 1f, 2.80f, 2.80f));
    [Tooltip("Progress along the way back over its time: fast out of the blast, slowing into the card.")]
    public AnimationCurve ReturnEase = new AnimationCurve(
        new Keyframe(0f, 0f, 1.90f, 1.90f), new Keyframe(1f, 1f, 0.15f, 0.15f));

    [Header("Projectile")]
    [Range(1f, 5f), Tooltip("The torn-off logo grows to this factor of its size on the card.")]
    public float ChargeScale = 3f;
    [Tooltip("The flying logo is never smaller than this on the HUD, in points.")]
    public float MinLogoSize = 72f;
    [Range(0f, 12f), Tooltip("Turns made on the strike.")] public float StrikeTurns = 4.5f;
    [Range(0f, 8f), Tooltip("Turns made on the way back, slowing down.")] public float ReturnTurns = 2.2f;
    [Tooltip("How hard the logo shakes on its card while it charges, in points.")]
    public float ChargeVibration = 4.5f;
    [Tooltip("The logo's hard comics shadow once torn off, in points.")]
    public float ReliefOffset = 5f;
    [Range(0, 8), Tooltip("Afterimages trailing the logo on the strike (the level caps it).")]
    public int Afterimages = 5;
    [Range(6, 60), Tooltip("Time between two afterimages, in ms.")]
    public int AfterimageSpacingMs = 16;

    [Header("Energy (the clan's dominant colour)")]
    [Tooltip("Off: the colour below is used instead of the clan's.")]
    public bool UseClanColor = true;
    public Color EnergyColor = UITK.GlowGold;
    [Tooltip("The incandescent core the clan colour heats to.")]
    public Color HotColor = Color.Lerp(UITK.GlowGold, Color.white, 0.75f);
    [Range(0f, 2f)] public float EnergyIntensity = 1.15f;
    [Range(0, 8), Tooltip("Electric arcs between the logo and its card while it charges.")]
    public int Arcs = 4;
    [Range(0, 120), Tooltip("Sparks sucked into the logo per second while it charges.")]
    public int SuctionRate = 60;
    [Range(40, 400), Tooltip("How long a stretch of the path the trail keeps, in ms.")]
    public int TrailMs = 170;
    [Range(0.1f, 1.6f), Tooltip("The trail's width at the logo, as a share of the logo's size.")]
    public float TrailWidth = 0.95f;
    [Range(0f, 0.6f), Tooltip("How much the trail's edges churn.")]
    public float TrailTurbulence = 0.28f;

    [Header("Impact frame")]
    [Range(1f, 5f), Tooltip("The black and white panel's reach, as a factor of the avatar's size.")]
    public float ImpactFrameRadius = 2.3f;
    [Range(0f, 0.7f), Tooltip("How flat the avatar is crushed along the blow (0: not at all).")]
    public float AvatarCompression = 0.34f;
    [Range(0f, 1f), Tooltip("The other sounds are held down for the impact frame, so the blow lands alone.")]
    public float SoundDuck = 0.2f;

    [Header("Total destruction")]
    [Range(0, 16), Tooltip("Large pieces thrown towards the camera.")]
    public int LargeFragments = 7;
    [Range(0, 40), Tooltip("Finer splinters around them.")]
    public int SmallFragments = 18;
    [Range(0f, 1.5f)] public float FragmentSize = 1f;
    public float FragmentSpeed = 560f;
    public float FragmentGravity = 980f;
    [Range(0f, 2f), Tooltip("How much the pieces come at the camera (they grow as they fly).")]
    public float FragmentDepth = 0.9f;
    [Range(200, 1600), Tooltip("How long a fragment burns before it is gone, in ms.")]
    public int BurnMs = 760;
    [Range(0.5f, 5f), Tooltip("The first shock wave's reach, as a factor of the avatar's size.")]
    public float ShockwaveRadius = 2.7f;
    [Range(0, 300), Tooltip("The second wave follows this much later.")]
    public int SecondShockDelayMs = 95;
    [Range(0f, 0.5f)] public float ShockwaveJag = 0.18f;
    [Range(0, 32), Tooltip("Comic impact strokes drawn round the blow.")]
    public int ComicStrokes = 16;
    [Range(0, 80), Tooltip("Incandescent embers and debris.")]
    public int Embers = 34;
    [Tooltip("Screen shake along the blow, in points (0 for none).")]
    public float ShakeIntensity = 24f;
    [Range(0, 600)]
    public int ShakeMs = 190;

    [Header("Screen wave (UltraFinisherWave): the blast bends the whole screen, HUD and arena")]
    [Tooltip("Off: no distortion at all. Never on the Low level.")]
    public bool ScreenWave = true;
    [Range(0f, 80f), Tooltip("How far the ring pulls the picture at its crest, in points.")]
    public float WaveStrength = 30f;
    [Range(10f, 240f), Tooltip("The ring's half width, in points.")]
    public float WaveWidth = 80f;
    [Range(0.2f, 1.5f), Tooltip("How far the first ring travels, as a share of the screen's diagonal.")]
    public float WaveReach = 0.9f;
    [Range(150, 1200), Tooltip("How long the first ring takes to get there, in ms.")]
    public int WaveMs = 560;
    [Range(0f, 1f), Tooltip("The second ring (it leaves with the second shock wave), against the first.")]
    public float SecondWave = 0.55f;

    [Header("ONE SHOT (a K.O. on the first round, in one blow)")]
    [Tooltip("The whole screen, HUD and arena, snaps to a hard black and white on the impact, held through the destruction.")]
    public bool OneShotMono = true;
    [Range(1f, 6f), Tooltip("How hard the black and white is pushed: 1 is a plain grey picture, higher crushes the greys into black and white.")]
    public float OneShotContrast = 2.8f;
    [Range(0, 400), Tooltip("How long the colour takes to come back as the logo flies home, in ms (0: at once).")]
    public int OneShotMonoOutMs = 90;

    [Header("TKO!")]
    [Range(0.6f, 2.5f), Tooltip("The TKO! (or ONE SHOT!) call's size against the K.O.!; it is held within the screen's width.")]
    public float TkoScale = 1.4f;

    [Header("Arena")]
    [Range(0f, 0.95f), Tooltip("How dark the arena goes round the winning card.")]
    public float ArenaDarkness = 0.72f;
    [Range(0.4f, 3f), Tooltip("The light kept on the winning card, as a factor of the card's size.")]
    public float SpotlightSize = 1.15f;
    [Range(0f, 0.3f), Tooltip("How far back the card is pushed by the charge and the launch (scale).")]
    public float CardRecoil = 0.09f;

    [Header("Aftermath")]
    [Range(0f, 1f), Tooltip("How dark the cracked print left where the avatar was.")]
    public float ImprintDarkness = 0.8f;

    [Header("Heat shader (UltraFinisherHeat)")]
    [Tooltip("The heat haze over the effect: Standard and High levels only.")]
    public bool HeatHaze = true;
    [Range(0f, 0.04f), Tooltip("How far the haze shifts the picture, in UV.")]
    public float HeatStrength = 0.009f;
    [Range(1f, 60f)] public float HeatScale = 22f;
    [Range(0f, 20f)] public float HeatSpeed = 7f;

    [Header("Sounds (SoundMng names; empty for silence; custom SFX to come)")]
    public string SfxCharge = "rift_perk_power_up";
    public string SfxTear = "rift_card_switch";
    public string SfxBang = "round_sureshot_hit";
    public string SfxSpin = "rift_vortex";
    [Tooltip("Played as the sound drops out, just before the impact.")]
    public string SfxSuspend = "";
    public string SfxImpact = "round_hit1";
    public string SfxShatter = "card_hit_*";
    public string SfxDebris = "round_hit3";
    public string SfxReturn = "rift_vortex_opponent";
    public string SfxSnap = "rift_card_pick";
    [Tooltip("The arcade K.O. call, on the blast, as TKO! (or ONE SHOT!) slams in.")]
    public string SfxCall = "ko_call_arcade";
    [Tooltip("The voice as the avatar is blown apart, on a TKO.")]
    public string VoiceTko = "ko_voice_brutal";
    [Tooltip("The voice as the avatar is blown apart, on a ONE SHOT.")]
    public string VoiceOneShot = "ko_voice_insane";
    [Range(0f, 1f), Tooltip("The voice's volume against the effects (1: as loud as the K.O. call).")]
    public float VoiceVolume = 0.8f;
}
