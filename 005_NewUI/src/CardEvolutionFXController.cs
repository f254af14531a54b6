/*
 * Plays a one-shot card evolution effect on a single controller that is created on first use and
 * kept across scene loads. Play checks its inputs, Build prepares a cloned material and a hidden
 * quad, and the Run coroutine mounts the quad on the card, writes shader progress each frame, then
 * parks the quad again. The profile supplies the tuning values and curves. The static Paused,
 * ScrubProgress and TimeScale fields let outside code freeze, scrub or speed up a running effect.
 * Only one run can be active at a time, tracked by the running flag.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Creates the evolution quad as a child of the card root and handles
/// pause / runtime scrub / time scale. Card art is never modified:
/// the illustration is only sampled to pick the effect's tints.
/// </summary>
public class CardEvolutionFXController : MonoBehaviour
{
    /// <summary>
    /// Raised once per run, right after onClimax, when progress first reaches the profile's
    /// ClimaxAt.
    /// </summary>
    public static event Action Ascension;

    /// <summary>
    /// True only while a Run coroutine is active; reading it never creates the controller.
    /// </summary>
    public static bool Playing
    {
        get { return instance != null && instance.running; }
    }

    public CardEvolutionFXProfile Profile
    {
        get { return profile; }
    }

    /// <summary>
    /// While true, elapsed time stops advancing, but the shader values are still written every
    /// frame.
    /// </summary>
    public static bool Paused;
    /// <summary>When set, drives the effect at this normalized progress instead of real time.</summary>
    public static float? ScrubProgress;
    /// <summary>
    /// Multiplies unscaled frame time; negative values count as 0, so they freeze the effect rather
    /// than rewind it.
    /// </summary>
    public static float TimeScale = 1f;

    /// <summary>
    /// Local width and height given to the quad before the aura inset is applied.
    /// </summary>
    public static readonly Vector2 CardFaceSize = new Vector2(10.0848f, 14.1522f);

    private static CardEvolutionFXController instance;

    public static CardEvolutionFXController Instance
    {
        get { return Ensure(); }
    }

    /// <summary>
    /// Creates the host object on first use, keeps it across scene loads and loads the profile
    /// once; later calls return the same instance.
    /// </summary>
    private static CardEvolutionFXController Ensure()
    {
        if (instance != null)
        {
            return instance;
        }

        var go = new GameObject("CardEvolutionFX");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<CardEvolutionFXController>();
        instance.profile = CardEvolutionFXProfile.LoadOrDefault();
        return instance;
    }

    /// <summary>
    /// Evolves the card on the board. onClimax runs at the climax of the
    /// effect so the illustration can change there.
    /// </summary>
    public static bool Play(Transform cardRoot, Renderer cardModel, Camera cam,
                            Action onClimax, Action onDone)
    {
        var c = Ensure();
        // A call made while a run is in progress fails with false instead of queuing.
        if (c.running || cardRoot == null || cardModel == null || cam == null)
        {
            return false;
        }

        if (!c.Build())
        {
            return false;
        }

        c.StartCoroutine(c.Run(cardRoot, cardModel, cam, onClimax, onDone));
        return true;
    }

    private CardEvolutionFXProfile profile;
    private GameObject quad;
    private Material material;
    private bool running;
    /// <summary>
    /// Unscaled time at which the last run finished; the start value of -100 keeps the first run
    /// out of the chain window.
    /// </summary>
    private float lastEndAt = -100f;
    private const float CHAIN_WINDOW = 4f;
    private const float CHAIN_SPEEDUP = 2f;

    /// <summary>
    /// Creates the material and the quad once and reuses them afterwards. Either one is rebuilt if
    /// it has been destroyed, for example the quad going down with a card it was parented to.
    /// </summary>
    private bool Build()
    {
        if (material == null)
        {
            var mat = Resources.Load<Material>("FX/CardEvolutionFX");
            var shader = mat != null ? mat.shader : Shader.Find("UR/CardEvolutionFX");
            if (shader == null || !shader.isSupported)
            {
                return false;
            }

            // Works on a copy, so the per-run SetFloat and SetTexture calls never change the
            // loaded asset.
            material = mat != null ? new Material(mat) : new Material(shader);
            material.hideFlags = HideFlags.DontSave;
        }

        if (quad == null)
        {
            quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "CardEvolutionFX Quad";
            Destroy(quad.GetComponent<Collider>());
            // Parked under the controller and inactive until a run mounts it on a card.
            quad.transform.SetParent(transform, false);
            var r = quad.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            quad.SetActive(false);
        }

        return true;
    }

    private System.Collections.IEnumerator Run(Transform cardRoot, Renderer cardModel, Camera cam,
                                               Action onClimax, Action onDone)
    {
        running = true;
        // Re-applied on every run, so profile edits, the quality tier and the comfort setting take
        // effect; _EvolutionDuration is overwritten below.
        profile.Apply(material);

        // Source illustration: slot 2 is the front print.
        Texture art = cardModel.sharedMaterials.Length > 2
            ? cardModel.sharedMaterials[2].GetTexture("_Character_Texture")
            : null;
        // With null art, ApplyPalette returns early, so the palette colours from the last run or
        // the material's defaults stay in place.
        material.SetTexture("_IllustrationTexture", art);
        ApplyPalette(art);

        quad.layer = cardModel.gameObject.layer;
        // Enlarges the quad so the aura margin lies outside the card face. A margin of 0.12 gives
        // 1 / 0.76 ≈ 1.32, so the quad is about 13.27 by 18.62. The 0.2 floor caps the factor at
        // 5.
        float inset = 1f / Mathf.Max(0.2f, 1f - 2f * profile.AuraMargin);
        quad.transform.SetParent(cardRoot, false);
        // Viewer side, read from geometry.
        float sign = Mathf.Sign(cardRoot.InverseTransformDirection(-cam.transform.forward).z);
        // The camera's backward vector in card space has positive z when the viewer is on the
        // card's +z side, so the quad sits 0.2 units in front of the face that is seen.
        quad.transform.localPosition = new Vector3(0f, 0f, sign * 0.2f);
        quad.transform.localRotation = Quaternion.identity;
        quad.transform.localScale = new Vector3(
            CardFaceSize.x * inset, CardFaceSize.y * inset, 1f);
        quad.SetActive(true);

        // Chaining the next evolution within a few seconds plays at double speed
        float duration = Mathf.Max(0.3f, profile.EvolutionDuration);
        // A run started within 4 s of the previous end is halved: the default 1.2 s becomes 0.6 s,
        // and the 0.3 s floor is applied again after dividing.
        if (Time.unscaledTime - lastEndAt < CHAIN_WINDOW)
        {
            duration = Mathf.Max(0.3f, duration / CHAIN_SPEEDUP);
        }

        material.SetFloat("_EvolutionDuration", duration);

        float elapsed = 0f;
        bool climaxed = false;
        while (true)
        {
            if (!Paused)
            {
                elapsed += Time.unscaledDeltaTime * Mathf.Max(0f, TimeScale);
            }

            // Example: in a 0.6 s chained run with TimeScale 0.5, p reaches 0.6 after 0.72 s of
            // real time.
            float p = ScrubProgress ?? Mathf.Clamp01(elapsed / duration);
            material.SetFloat("_EvolutionProgress", p);
            material.SetFloat("_PhaseIntensity", profile.IntensityCurve.Evaluate(p));
            material.SetFloat("_PhaseSpeed", profile.SpeedCurve.Evaluate(p));

            // The flag makes the climax fire only once, even when scrubbing moves p below ClimaxAt
            // and back over it.
            if (!climaxed && p >= profile.ClimaxAt)
            {
                climaxed = true;
                // A failing climax callback is logged, so the Ascension event and the rest of the
                // run still happen.
                try
                {
                    onClimax?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                Ascension?.Invoke();
            }

            // Ends when real progress reaches 1 or the card's renderer is destroyed; while
            // ScrubProgress is set, only the latter ends the run.
            if ((ScrubProgress == null && p >= 1f) || cardModel == null)
            {
                break;
            }

            yield return null;
        }

        // The quad was parented to the card and may have been destroyed with it.
        if (quad != null)
        {
            quad.SetActive(false);
            quad.transform.SetParent(transform, false);
        }
        material.SetTexture("_IllustrationTexture", null);
        // running is cleared and lastEndAt stamped before onDone runs, so onDone can call Play
        // again and get the halved duration.
        running = false;
        lastEndAt = Time.unscaledTime;
        onDone?.Invoke();
    }

    /// <summary>Tints are picked from the illustration; dark and near-grey pixels don't count.</summary>
    private void ApplyPalette(Texture art)
    {
        if (art == null)
        {
            return;
        }

        const int size = 16;
        // Blitting into a 16×16 temporary target downsamples the art to 256 pixels for readback;
        // the previously active render target is restored afterwards.
        var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
        var prev = RenderTexture.active;
        Graphics.Blit(art, rt);
        RenderTexture.active = rt;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
        tex.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        var pixels = tex.GetPixels();
        Destroy(tex);

        const int bins = 12;
        var weight = new float[bins];
        var sum = new Color[bins];
        foreach (var px in pixels)
        {
            Color.RGBToHSV(px, out float h, out float s, out float v);
            if (px.a < 0.5f || s < 0.25f || v < 0.2f)
            {
                continue;
            }

            // Twelve hue bins of 30° each; hue 0.5 lands in bin 6, and hue 1.0 would give 12, so
            // it is clamped into bin 11.
            int bin = Mathf.Min(bins - 1, (int)(h * bins));
            // Saturation counts squared: s 0.8, v 1 weighs 0.64, while s 0.3, v 0.5 weighs only
            // 0.045, so vivid colours dominate.
            float w = s * s * v;
            weight[bin] += w;
            sum[bin] += px * w;
        }

        // Three passes fill _Palette0 to _Palette2 with the heaviest remaining bins, heaviest
        // first.
        for (int i = 0; i < 3; i++)
        {
            int best = -1;
            for (int b = 0; b < bins; b++)
            {
                // Bins with weight of 0.01 or less are ignored; a tie keeps the lower bin.
                if (weight[b] > 0.01f && (best < 0 || weight[b] > weight[best]))
                {
                    best = b;
                }
            }

            Color tint;
            if (best < 0)
            {
                // Fixed fallback tints for slots left without a qualifying bin.
                tint = i == 0 ? new Color(1f, 0.45f, 0.95f)
                     : i == 1 ? new Color(0.55f, 0.85f, 1f)
                     : new Color(1f, 0.9f, 0.6f);
            }
            else
            {
                // The bin's weighted mean colour supplies the hue; saturation is raised to at
                // least 0.75 and value is forced to 1.
                Color.RGBToHSV((Color)sum[best] / weight[best], out float h, out float s, out _);
                tint = Color.HSVToRGB(h, Mathf.Max(s, 0.75f), 1f);
                // Zeroing the chosen bin stops the next pass from picking it again.
                weight[best] = 0f;
            }

            material.SetColor("_Palette" + i, tint);
        }
    }

    private void OnDestroy()
    {
        if (material != null)
        {
            Destroy(material);
        }

        // The singleton is cleared only if it points at this object, so Ensure builds a new
        // controller next time.
        if (instance == this)
        {
            instance = null;
        }
    }
}
