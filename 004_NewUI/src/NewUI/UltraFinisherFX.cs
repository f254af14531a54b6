/*
 * Three screen distortion effects load shaders from Resources and feed them values each time they
 * render. The two static classes lazily build a UI Toolkit filter definition on the first Apply
 * and set it as the element's style filter. UI Toolkit then calls their Prepare and ApplySettings
 * callbacks, which copy static fields into the material, so every element carrying one of these
 * filters shares the same values. The camera component instead keeps its own ripple values and
 * blits through a material shared by all cameras in OnRenderImage. A missing shader, an
 * unsupported shader or an exception sets a static flag, and later calls then return false or null
 * without trying again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace NewUI
{
    // GPU heat-haze filter for the UI Toolkit Ultra banner.
    // Every failure degrades to "no shimmer".
    internal static class UltraFinisherHeat
    {
        /// <summary>
        /// Property IDs are resolved once here, so the per-pass callbacks skip string lookups.
        /// </summary>
        private static readonly int StrengthId = Shader.PropertyToID("_Strength");
        private static readonly int ScaleId = Shader.PropertyToID("_Scale");
        private static readonly int PhaseId = Shader.PropertyToID("_Phase");
        private static readonly int SpeedId = Shader.PropertyToID("_Speed");
        private static readonly int GammaId = Shader.PropertyToID("_GammaFix");

        /// <summary>
        /// Build creates def and mat together, and Apply treats a non-null def as already built.
        /// </summary>
        private static FilterFunctionDefinition def;
        private static Material mat;
        /// <summary>
        /// Once set, Apply returns false at once and never calls Build again.
        /// </summary>
        private static bool failed;

        /// <summary>
        /// These fields are static, so a new Apply or SetStrength changes the haze on every element
        /// using this filter.
        /// </summary>
        private static float strength;
        private static float scale = 20f;
        private static float speed = 6f;
        /// <summary>
        /// Phase origin: Prepare sends seconds elapsed since the latest Apply as _Phase.
        /// </summary>
        private static float t0;
        /// <summary>
        /// One list is reused and refilled on each Apply instead of allocating a new one.
        /// </summary>
        private static readonly List<FilterFunction> filterList =
            new List<FilterFunction>(1);

        public static bool Apply(VisualElement ve, float hazeScale, float hazeSpeed)
        {
            if (ve == null || failed)
            {
                return false;
            }
            try
            {
                // Build runs only while def is null, and on failure it sets failed itself.
                if (def == null && !Build())
                {
                    return false;
                }
                scale = hazeScale;
                speed = hazeSpeed;
                strength = 0f;           // the plate fades its own heat in/out
                // Restarts the phase for all hazed elements, e.g. Apply at 10.0s and a pass at
                // 10.5s gives _Phase 0.5.
                t0 = Time.realtimeSinceStartup;
                filterList.Clear();
                filterList.Add(new FilterFunction(def));
                ve.style.filter = new StyleList<FilterFunction>(filterList);
                return true;
            }
            catch (System.Exception e)
            {
                // Any exception turns the haze off for every later Apply.
                failed = true;
                Debug.LogWarning("[UltraFinisher] Heat haze unavailable: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// There is no clamping, and the value reaches the shader the next time the filter pass
        /// runs.
        /// </summary>
        public static void SetStrength(float s)
        {
            strength = s;
        }

        /// <summary>
        /// This only clears the element's filter: the material and definition stay alive for the
        /// next Apply, and any exception is swallowed.
        /// </summary>
        public static void Remove(VisualElement ve)
        {
            if (ve == null)
            {
                return;
            }
            try
            {
                ve.style.filter = StyleKeyword.Null;
            }
            catch
            {
            }
        }

        private static bool Build()
        {
            // A missing shader and an unsupported one are both treated as permanent failure.
            Shader shader = Resources.Load<Shader>("FX/UltraFinisherHeat");
            if (shader == null || !shader.isSupported)
            {
                failed = true;
                return false;
            }
            // DontSave keeps these runtime-created objects out of saved scenes and assets.
            mat = new Material(shader) { hideFlags = HideFlags.DontSave };
            def = ScriptableObject.CreateInstance<FilterFunctionDefinition>();
            def.hideFlags = HideFlags.DontSave;
            def.filterName = "ur-ultra-heat";
            // No parameters are declared, so all shader input comes from the callbacks below
            // rather than from bindings.
            def.parameters = new FilterParameterDeclaration[0];
            def.passes = new PostProcessingPass[]
            {
                new PostProcessingPass
                {
                    material = mat,
                    passIndex = 0,
                    parameterBindings = new ParameterBinding[0],
                    prepareMaterialPropertyBlockCallback = Prepare,
                    applySettingsCallback = ApplySettings
                }
            };
            return true;
        }

        /// <summary>
        /// The filter function argument is unused, and the values come only from the static fields.
        /// </summary>
        private static void Prepare(MaterialPropertyBlock mpb, FilterFunction ff)
        {
            mpb.SetFloat(StrengthId, strength);
            mpb.SetFloat(ScaleId, scale);
            mpb.SetFloat(SpeedId, speed);
            mpb.SetFloat(PhaseId, Time.realtimeSinceStartup - t0);
        }

        private static void ApplySettings(MaterialPropertyBlock mpb, FilterPassContext ctx)
        {
            Prepare(mpb, ctx.filterFunction);
            // The code packs the colour-space case into one float: 0 when input and output spaces
            // match, 1 when the pass reads gamma but writes linear, 2 when it reads linear but
            // writes gamma.
            float g = ctx.readsGamma == ctx.writesGamma ? 0f
                      : (ctx.readsGamma ? 1f : 2f);
            mpb.SetFloat(GammaId, g);
        }
    }

    // Screen ripple filter on a UI Toolkit element: up to two rings around a
    // point, with optional desaturation and contrast.
    // Every failure degrades to "no ripple".
    internal static class UltraFinisherWave
    {
        private static readonly int CenterId = Shader.PropertyToID("_Center");
        private static readonly int RingsId = Shader.PropertyToID("_Rings");
        private static readonly int WidthId = Shader.PropertyToID("_Width");
        private static readonly int MonoId = Shader.PropertyToID("_Mono");
        private static readonly int GammaId = Shader.PropertyToID("_GammaFix");

        private static FilterFunctionDefinition def;
        private static Material mat;
        private static bool failed;

        /// <summary>
        /// Center, rings, width and mono are static like the heat fields, so one Set moves the
        /// ripple on every element carrying this filter.
        /// </summary>
        private static Vector4 center;
        private static Vector4 rings;
        private static float width = 60f;
        private static Vector4 mono;

        public static bool Apply(VisualElement ve)
        {
            if (ve == null || failed)
            {
                return false;
            }
            try
            {
                if (def == null && !Build())
                {
                    return false;
                }
                // Only the amplitudes and mono are cleared, while center and width keep their
                // values from the last Set.
                rings = Vector4.zero;        // Set() drives each burst fresh
                mono = Vector4.zero;
                // Unlike the heat filter, a new list is built on each Apply.
                ve.style.filter = new StyleList<FilterFunction>(
                    new List<FilterFunction> { new FilterFunction(def) });
                return true;
            }
            catch (System.Exception e)
            {
                failed = true;
                Debug.LogWarning("[UltraFinisher] Screen wave unavailable on the HUD: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// r1/a1 and r2/a2 are read as radius and amplitude for the two rings and are packed into
        /// rings.xy and rings.zw.
        /// </summary>
        public static void Set(Vector2 at, float r1, float a1,
            float r2, float a2, float halfWidth,
            float monoAmount = 0f, float contrast = 1f)
        {
            center = new Vector4(at.x, at.y, 0f, 0f);
            rings = new Vector4(r1, a1, r2, a2);
            // The half width is floored at 1, so 0.2 becomes 1.
            width = Mathf.Max(1f, halfWidth);
            // mono.x is clamped to 0..1 (1.5 becomes 1), and contrast is floored at 1, so 0.5
            // becomes 1 and contrast can only rise.
            mono = new Vector4(Mathf.Clamp01(monoAmount), Mathf.Max(1f, contrast), 0f, 0f);
        }

        public static void Remove(VisualElement ve)
        {
            if (ve == null)
            {
                return;
            }
            try
            {
                ve.style.filter = StyleKeyword.Null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same construction as the heat filter, with its own shader path and filter name.
        /// </summary>
        private static bool Build()
        {
            Shader shader = Resources.Load<Shader>("FX/UltraFinisherWave");
            if (shader == null || !shader.isSupported)
            {
                failed = true;
                return false;
            }
            mat = new Material(shader) { hideFlags = HideFlags.DontSave };
            def = ScriptableObject.CreateInstance<FilterFunctionDefinition>();
            def.hideFlags = HideFlags.DontSave;
            def.filterName = "ur-ultra-wave";
            def.parameters = new FilterParameterDeclaration[0];
            def.passes = new PostProcessingPass[]
            {
                new PostProcessingPass
                {
                    material = mat,
                    passIndex = 0,
                    parameterBindings = new ParameterBinding[0],
                    prepareMaterialPropertyBlockCallback = Prepare,
                    applySettingsCallback = ApplySettings
                }
            };
            return true;
        }

        private static void Prepare(MaterialPropertyBlock mpb, FilterFunction ff)
        {
            mpb.SetVector(CenterId, center);
            mpb.SetVector(RingsId, rings);
            mpb.SetFloat(WidthId, width);
            mpb.SetVector(MonoId, mono);
        }

        private static void ApplySettings(MaterialPropertyBlock mpb, FilterPassContext ctx)
        {
            // Same gamma code as the heat pass: 0 for matching spaces, 1 for gamma in and linear
            // out, 2 for linear in and gamma out.
            Prepare(mpb, ctx.filterFunction);
            float g = ctx.readsGamma == ctx.writesGamma ? 0f
                      : (ctx.readsGamma ? 1f : 2f);
            mpb.SetFloat(GammaId, g);
        }
    }
    // The same screen ripple for scene cameras, applied through OnRenderImage.
    // While not driven, frames pass through untouched.
    [DisallowMultipleComponent]
    public sealed class UltraFinisherWaveCamera : MonoBehaviour
    {
        private static readonly int CenterId = Shader.PropertyToID("_Center");
        private static readonly int RingsId = Shader.PropertyToID("_Rings");
        private static readonly int WidthId = Shader.PropertyToID("_Width");
        private static readonly int MonoId = Shader.PropertyToID("_Mono");

        /// <summary>
        /// The material is static and shared by all cameras, and each instance writes its own
        /// values into it just before its blit.
        /// </summary>
        private static Material mat;
        private static bool failed;
        private Vector4 center;
        private Vector4 rings;
        private float width = 60f;
        private Vector4 mono;
        /// <summary>
        /// Time of the last On or Set, which Update uses for its two-second timeout.
        /// </summary>
        private float lastSet;

        // Idempotent attach. Returns null when post-processing is unavailable.
        public static UltraFinisherWaveCamera On(Camera cam)
        {
            // A past shader failure makes every later call return null.
            if (cam == null || failed)
            {
                return null;
            }
            // The material is created on the first successful call and reused after that.
            if (mat == null)
            {
                Shader shader = Resources.Load<Shader>("FX/UltraFinisherWaveCam");
                if (shader == null || !shader.isSupported)
                {
                    failed = true;
                    return null;
                }
                mat = new Material(shader) { hideFlags = HideFlags.DontSave };
            }
            // An existing component is reused, so repeated calls never stack a second copy, and
            // the attribute also forbids one.
            UltraFinisherWaveCamera c = cam.GetComponent<UltraFinisherWaveCamera>();
            if (c == null)
            {
                c = cam.gameObject.AddComponent<UltraFinisherWaveCamera>();
            }
            c.hideFlags = HideFlags.DontSave;
            c.rings = Vector4.zero;              // Set() drives each burst fresh
            c.mono = Vector4.zero;
            // Resetting lastSet starts Update's two-second timer from the moment of attach.
            c.lastSet = Time.realtimeSinceStartup;
            return c;
        }

        /// <summary>
        /// Packing and clamping match the UI Set, but the center is in pixels, and each call also
        /// refreshes the timeout.
        /// </summary>
        public void Set(Vector2 atPixels, float r1, float a1, float r2, float a2, float halfWidth,
            float monoAmount = 0f, float contrast = 1f)
        {
            center = new Vector4(atPixels.x, atPixels.y, 0f, 0f);
            rings = new Vector4(r1, a1, r2, a2);
            width = Mathf.Max(1f, halfWidth);
            mono = new Vector4(Mathf.Clamp01(monoAmount), Mathf.Max(1f, contrast), 0f, 0f);
            lastSet = Time.realtimeSinceStartup;
        }

        public void Off()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so
            // calling Off twice does nothing.
            if (this != null)
            {
                Destroy(this);
            }
        }

        // Safety net: if a host stops calling Set for any reason, the component
        // removes itself after two seconds instead of leaving a stale ripple forever.
        private void Update()
        {
            // For example, with the last Set at 5.0s, an Update at 7.1s destroys the component.
            if (Time.realtimeSinceStartup - lastSet > 2f)
            {
                Destroy(this);
            }
        }

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            // The effect counts as active when either ring amplitude or the mono amount is
            // positive, so a contrast above 1 alone still passes frames through.
            if (mat == null || (rings.y <= 0f && rings.w <= 0f && mono.x <= 0f))
            {
                Graphics.Blit(src, dst);   // not yet driven / idle: passthrough
                return;
            }
            // The values are written into the shared material right before this camera's blit,
            // because other cameras overwrite them for their own blits.
            mat.SetVector(CenterId, center);
            mat.SetVector(RingsId, rings);
            mat.SetFloat(WidthId, width);
            mat.SetVector(MonoId, mono);
            Graphics.Blit(src, dst, mat);
        }
    }
}
