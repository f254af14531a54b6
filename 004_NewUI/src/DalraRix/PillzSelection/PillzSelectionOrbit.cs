/*
 * Drives four pill meshes around a card: it creates them as child objects once the mesh and silver
 * material are assigned. Every LateUpdate it then follows an optional anchor, eases a visibility
 * value toward the selection state, and repositions, rotates and scales each pill. Pills 0 and 1
 * share one loop, and pills 2 and 3 share a mirrored one. A single property block carries the
 * eased visibility and the outline width to every renderer.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace DalraRix.PillzSelection
{
    /// <summary>
    /// Four pills orbiting in the local XY plane of a card. The card's
    /// orientation defines the orbit plane, a per-pill phase wiggle varies the
    /// rhythm, and the pills fade in and out with the selection state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PillzSelectionOrbit : MonoBehaviour
    {
        [Header("Card in local XY; camera on negative Z")]
        [Min(0.01f)] public float cardHeight = 2.0f;
        /// <summary>
        /// Seconds per full loop; LateUpdate clamps it to at least 1 when turning elapsed time into
        /// a cycle fraction.
        /// </summary>
        [Min(1f)] public float period = 10f;
        [Range(0.1f, 1.2f)] public float pillScale = 0.65f;
        [Range(0.7f, 1f)] public float orbitWidth = 1f;
        /// <summary>
        /// Scales the seeded phase wiggle from Phase; 0 gives each pill a steady angular speed.
        /// </summary>
        [Range(0f, 1f)] public float rhythmVariation = 1f;
        public int rhythmSeed = 1373;
        /// <summary>
        /// Time for visibility to go from 0 to 1 or back, since each frame moves it by dt divided
        /// by this value.
        /// </summary>
        [Min(0.01f)] public float transitionSeconds = 0.45f;
        public bool useUnscaledTime = true;

        [Header("Assets (shared by all pills)")]
        public Mesh pillMesh;
        public Material silverMaterial;
        [Header("Comic ink line (test variant: untick to revert)")]
        public bool comicOutline = true;
        [Min(0f)] public float outlinePixels = 4f;
        const float CardAspect = 0.6997691f;

        Transform[] pills;
        MeshRenderer[] renderers;
        MeshRenderer[] outlines;
        /// <summary>
        /// Per-component copy of the loaded outline asset, destroyed in OnDestroy.
        /// </summary>
        Material outlineMaterial;
        MaterialPropertyBlock block;
        static readonly int OutlinePixelsId = Shader.PropertyToID("_OutlinePixels");
        static readonly int VisibilityId = Shader.PropertyToID("_Visibility");
        bool selected;
        /// <summary>
        /// Raw selection level in 0..1; ApplyPose eases it before use.
        /// </summary>
        float visibility;
        /// <summary>
        /// Orbit clock in seconds, reset only in OnEnable and not advanced while the pills are
        /// fully hidden.
        /// </summary>
        double elapsed;
        public bool selectedOnEnable = false;
        [Header("Optional card transform to follow (same XY orientation)")]
        public Transform cardAnchor;

        public bool IsSelected { get { return selected; } }

        void OnEnable()
        {
            selected = selectedOnEnable;
            visibility = 0f;
            elapsed = 0.0;
            EnsureObjects();
            ApplyPose(0f);
        }

        void EnsureObjects()
        {
            // Builds at most once, and not until both assets are set; because LateUpdate calls
            // this every frame, assigning them later still creates the pills.
            if (pills != null || !pillMesh || !silverMaterial) return;
            pills = new Transform[4];
            renderers = new MeshRenderer[pills.Length];
            outlines = new MeshRenderer[pills.Length];
            Material outlineAsset = comicOutline
                ? Resources.Load<Material>("VFX/PillzSelectionOutline") : null;
            // If the resource is missing, no outline children are created and every outlines entry
            // stays null.
            if (outlineAsset) outlineMaterial = new Material(outlineAsset);
            block = new MaterialPropertyBlock();
            for (int i = 0; i < pills.Length; i++)
            {
                GameObject pill = new GameObject("Silver_Pill_" + (i + 1));
                pill.layer = gameObject.layer;
                // Keeping local placement puts the pill at the parent's origin, so ApplyPose's
                // local position alone places it.
                pill.transform.SetParent(transform, false);
                MeshFilter filter = pill.AddComponent<MeshFilter>();
                filter.sharedMesh = pillMesh;
                MeshRenderer pillRenderer = pill.AddComponent<MeshRenderer>();
                pillRenderer.sharedMaterial = silverMaterial;
                pillRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pillRenderer.receiveShadows = false;
                pills[i] = pill.transform;
                renderers[i] = pillRenderer;
                if (outlineMaterial)
                {
                    GameObject ink = new GameObject("Outline") { layer = gameObject.layer };
                    ink.transform.SetParent(pill.transform, false);
                    ink.AddComponent<MeshFilter>().sharedMesh = pillMesh;
                    MeshRenderer inkRenderer = ink.AddComponent<MeshRenderer>();
                    inkRenderer.sharedMaterial = outlineMaterial;
                    inkRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    inkRenderer.receiveShadows = false;
                    outlines[i] = inkRenderer;
                }
            }
        }

        /// <summary>True: fade in and orbit. False: shrink and fade out.</summary>
        public void SetSelected(bool value) { selected = value; }
        /// <summary>Fades the pills in.</summary>
        public void Select() { SetSelected(true); }
        /// <summary>Fades the pills out.</summary>
        public void Deselect() { SetSelected(false); }

        void LateUpdate()
        {
            EnsureObjects();
            // Copies the anchor's world pose so the orbit follows that card; skipped when the
            // anchor is this transform.
            if (cardAnchor && cardAnchor != transform)
                transform.SetPositionAndRotation(cardAnchor.position, cardAnchor.rotation);
            float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // Example: with transitionSeconds 0.45 at 60 fps each step is about 0.037, so a full
            // fade takes about 27 frames.
            visibility = Mathf.MoveTowards(visibility, selected ? 1f : 0f,
                dt / Mathf.Max(0.01f, transitionSeconds));
            // Once fully faded out the clock stops, so a later selection resumes the orbit from
            // the same cycle.
            if (visibility <= 0f && !selected) { ApplyPose(0f); return; }
            elapsed += dt;
            // Example: period 10 and elapsed 23 give cycle 0.3.
            ApplyPose((float)((elapsed / Mathf.Max(1f, period)) % 1.0));
        }

        void ApplyPose(float cycle)
        {
            if (pills == null) return;
            // Smoothstep easing: visibility 0.25 gives about 0.156, and 0.5 gives 0.5.
            float inOut = visibility * visibility * (3f - 2f * visibility);
            float halfHeight = Mathf.Max(0.01f, cardHeight) * 0.5f;
            block.SetFloat(VisibilityId, inOut);
            block.SetFloat(OutlinePixelsId, outlinePixels);
            for (int i = 0; i < pills.Length; i++)
            {
                float theta = Phase(cycle, i);
                Vector3 position = OrbitPosition(theta, i);
                // A central difference 0.002 rad either side gives the direction of travel along
                // the loop.
                Vector3 tangent = OrbitPosition(theta + 0.002f, i)
                                  - OrbitPosition(theta - 0.002f, i);
                pills[i].localPosition = position * halfHeight;
                // Aligns the pill's local up with the direction of travel, then spins it around
                // that axis once per cycle, offset 31 degrees per pill.
                pills[i].localRotation = Quaternion.FromToRotation(Vector3.up, tangent.normalized)
                                         * Quaternion.AngleAxis(cycle * 360f + i * 31f, Vector3.up);
                // Pills grow from 80% to full size while fading in: cardHeight 2 and pillScale
                // 0.65 give 0.52 rising to 0.65.
                pills[i].localScale = Vector3.one * (halfHeight * pillScale * Mathf.Lerp(0.8f, 1f, inOut));
                // Below this threshold the renderer is switched off instead of drawing an
                // invisible pill.
                renderers[i].enabled = inOut > 0.001f;
                renderers[i].SetPropertyBlock(block);
                if (outlines[i])
                {
                    outlines[i].enabled = comicOutline && renderers[i].enabled;
                    outlines[i].SetPropertyBlock(block);
                }
            }
        }

        static float Random01(uint n)
        {
            // Integer hash: xor-shifts and multiplications mix the bits, then the low 24 bits
            // divided by 2^24 give a value in [0, 1).
            n ^= n >> 16; n *= 0x7feb352du;
            n ^= n >> 15; n *= 0x846ca68bu;
            n ^= n >> 16;
            return (n & 0x00FFFFFFu) / 16777216f;
        }

        float Phase(float cycle, int index)
        {
            float theta = cycle * Mathf.PI * 2f;
            // Seeds spaced 19 apart per pill, each with three offsets, give every pill its own
            // three fixed phases.
            int s = rhythmSeed + index * 19;
            float p1 = Random01((uint)(s + 11)) * Mathf.PI * 2f;
            float p2 = Random01((uint)(s + 31)) * Mathf.PI * 2f;
            float p3 = Random01((uint)(s + 71)) * Mathf.PI * 2f;
            // The slopes of the three harmonics add up to at most 0.28, so the wiggle varies the
            // speed around the loop but never makes a pill run backwards.
            float wiggle = 0.13f * Mathf.Sin(theta + p1)
                         + 0.045f * Mathf.Sin(2f * theta + p2)
                         + 0.020f * Mathf.Sin(3f * theta + p3);
            // Integer division puts pills 2 and 3 half a radian ahead of pills 0 and 1, and each
            // odd pill sits half a loop from its partner.
            return theta + (index / 2) * 0.5f + (index % 2) * Mathf.PI
                   + Mathf.Clamp01(rhythmVariation) * wiggle;
        }

        Vector3 OrbitPosition(float theta, int index)
        {
            // sign is 0 for pills 0 and 1, which use the loop at negative X, and 1 for pills 2 and
            // 3.
            int sign = index / 2;
            Vector3 center = new Vector3(sign == 0 ? -0.57f : 0.57f, 1.09f, 0f);
            Vector3 size = new Vector3(0.07f, 0f, 0.78f);
            // The cos and sin weights trace an ellipse spanned by center and size, in card
            // half-heights that ApplyPose scales.
            Vector3 p = center * Mathf.Cos(theta) + size * Mathf.Sin(theta);
            // orbitWidth narrows only the X extent, clamped to the inspector range.
            p.x *= Mathf.Clamp(orbitWidth, 0.7f, 1f);
            return p;
        }

        void OnDisable()
        {
            // Hides the pills while the component is off; OnEnable applies the pose again.
            if (renderers != null)
                foreach (MeshRenderer rendererState in renderers)
                    if (rendererState) rendererState.enabled = false;
            if (outlines != null)
                foreach (MeshRenderer inkState in outlines)
                    if (inkState) inkState.enabled = false;
        }

        void OnDestroy()
        {
            // The pills are children created at runtime, so they are destroyed with this
            // component; the shared mesh and silver material are not.
            if (pills != null)
                foreach (Transform t in pills)
                    if (t) Destroy(t.gameObject);
            if (outlineMaterial) Destroy(outlineMaterial);
        }
    }
}
