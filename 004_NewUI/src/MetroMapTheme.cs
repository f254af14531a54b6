using UnityEngine;

/// <summary>
/// The tuning of the metro map's feel.
///
/// What changes HOW it feels: this - a theme (a ScriptableObject, balanceable
/// without a build) with, below it, the devices' profiles, because a phone out of
/// battery is not an editor, and a map that does not know so runs twice as long.
/// </summary>
[CreateAssetMenu(menuName = "DalraRix/Metro Map Theme", fileName = "MetroMapTheme")]
public class MetroMapTheme : ScriptableObject
{
    public enum Quality { Auto, Low, Standard, High }
    public Quality QualityLevel = Quality.Auto;

    /// <summary>Loaded from Resources/FX/MetroMapTheme, or a default one.</summary>
    public static MetroMapTheme LoadOrDefault()
    {
        var t = Resources.Load<MetroMapTheme>("FX/MetroMapTheme");
        // Resources.Load returns null when no asset sits at that path; a fresh instance then
        // carries the field defaults, so callers never get null.
        return t != null ? t : CreateInstance<MetroMapTheme>();
    }

    /// <summary>What applies NOW - resolving Auto toward the device class.</summary>
    public Profile Active
    {
        get
        {
            var q = QualityLevel;
            // Auto falls to Low when either rich motion is off or the device is not capable; only
            // then does desktop class choose High over Standard.
            if (q == Quality.Auto)
                q = !NewUI.QualityTier.RichMotion || !NewUI.DimensionalTransitionManager.CapableDevice
                    ? Quality.Low
                    : (NewUI.QualityTier.DesktopClass ? Quality.High : Quality.Standard);
            // An unknown enum value lands on Standard, as Auto never reaches this switch.
            switch (q)
            {
                case Quality.High: return High;
                case Quality.Low: return Low;
                default: return Standard;
            }
        }
    }

    [System.Serializable]
    public class Profile
    {
        [Header("Stations: spring and damper")]
        [Tooltip("Pull back to the station's place (per second squared, per pixel).")]
        public float SpringStiffness = 220f;
        [Tooltip("Velocity loss per second.")]
        public float Damping = 18f;
        [Tooltip("The farthest a station strays from its place, in pixels.")]
        public float MaxDisplacement = 14f;
        /// <summary>
        /// At 0.55, a 10 px pan step leaves the station 4.5 px behind; 0 makes it move rigidly with
        /// the map.
        /// </summary>
        [Tooltip("How much a station lags behind a panning map (share of the pan's step).")]
        public float PanLag = 0.55f;

        [Header("Impulses")]
        public float TapImpulse = 260f;
        public float TravelImpulse = 420f;
        /// <summary>
        /// With 2 hops and a falloff of 0.45, a 260 tap gives 117 at the first neighbour and about
        /// 53 at the second.
        /// </summary>
        [Tooltip("How many hops an impulse reaches; each hop keeps this share of it.")]
        public int ImpulseHops = 2;
        [Range(0f, 1f)] public float HopFalloff = 0.45f;

        [Header("Canvas")]
        [Tooltip("Velocity kept per second after a fling (0 stops at once).")]
        [Range(0f, 0.2f)] public float FlingKeep = 0.04f;
        public bool Physics = true;
    }

    /// <summary>
    /// Fields not set here keep the Profile defaults, so Low still uses the 0.45 falloff.
    /// </summary>
    public Profile Low = new Profile
    {
        // Mobile: nothing, or next to nothing - a phone out of battery does not
        // tune objects, and a screen that moves runs while idle.
        SpringStiffness = 260f, Damping = 26f, MaxDisplacement = 6f,
        PanLag = 0f, TapImpulse = 120f, TravelImpulse = 200f,
        ImpulseHops = 1, FlingKeep = 0f, Physics = false,
    };
    public Profile Standard = new Profile();
    /// <summary>
    /// High leaves Physics and FlingKeep at their defaults, true and 0.04.
    /// </summary>
    public Profile High = new Profile
    {
        SpringStiffness = 200f, Damping = 15f, MaxDisplacement = 18f,
        PanLag = 0.7f, TapImpulse = 320f, TravelImpulse = 520f, ImpulseHops = 3,
    };

    [Header("Unfold (opening) and fold (closing)")]
    [Range(80, 400)] public int OpenMs = 250;
    [Range(60, 250)] public int CloseMs = 140;
    [Tooltip("Share of the opening spent waiting for the farthest station (the domino).")]
    [Range(0f, 0.8f)] public float Stagger = 0.50f;
    [Tooltip("The micro-bounce of a station as it appears.")]
    [Range(0f, 0.4f)] public float Bounce = 0.18f;
    [Tooltip("How far the network contracts toward the current station when it closes (share of the way).")]
    [Range(0f, 0.6f)] public float CloseContract = 0.25f;

    [Header("Lines")]
    public float LineWidth = 7f;
    public float OutlineWidth = 3f;
    public Vector2 ShadowOffset = new Vector2(3f, 3f);
    [Tooltip("Seconds between two energy pulses on a reachable line.")]
    public float PulseEvery = 2.4f;
    public float PulseSpeed = 520f;
}
