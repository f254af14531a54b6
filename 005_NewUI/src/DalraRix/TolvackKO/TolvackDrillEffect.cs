/*
 * Plays a self-contained KO animation. Metal parts, one group of them spinning as a rotor, move in
 * depth while a card texture split into strips flies apart, with sparks, a flash and dust. On the
 * first Play, EnsureInitialized parses JSON geometry and builds every mesh and child object under
 * one generated container. Update then advances unscaled time by speed and calls Evaluate, which
 * recomputes every pose and property block from elapsed time alone. When time reaches the geometry
 * duration, the effect stops, schedules the next demo run and invokes onCompleted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace DalraRix.TolvackKO
{
    /// <summary>
    /// Runtime driver for KO-Tolvack.prefab. Public values:
    /// speed, debris spread, vibration, sound and completion event.
    /// </summary>
    public sealed class TolvackDrillEffect : MonoBehaviour
    {
        [Header("Assets")]
        public TextAsset geometryData;
        public Texture demoCard;
        public Material metalMaterial;
        public Material outlineMaterial;
        public Material cardMaterial;
        public Material particleMaterial;
        public Material dustMaterial;
        public AudioClip machineSound;

        [Header("Playback")]
        [Range(.25f, 3f)] public float speed = 1f;
        [Range(.5f, 1.8f)] public float debrisSpread = 1f;
        [Range(0f, 2f)] public float vibration = 1f;
        public bool playSound = true;
        public bool playOnStart;
        public bool demoLoop;
        public UnityEvent onCompleted = new UnityEvent();

        public bool IsPlaying { get; private set; }
        /// <summary>
        /// Real-time length. For example, a duration of 3.2 at speed 2 gives 1.6 s. Before geometry
        /// is parsed it assumes 3.2.
        /// </summary>
        public float Duration => data != null ? data.duration / speed : 3.2f / speed;

        /// <summary>
        /// Null until EnsureInitialized parses geometryData, and parsed only once after that.
        /// </summary>
        Geometry data;
        Transform contents;
        /// <summary>
        /// parts and outlines are parallel to data.parts, and strips to data.shards, so index i in
        /// each refers to the same entry.
        /// </summary>
        Item[] parts, outlines, strips, sparks, smoke;
        Item flash;
        /// <summary>
        /// Collects every mesh built by MakeMesh so that OnDestroy can release them.
        /// </summary>
        readonly List<Mesh> ownedMeshes = new();
        AudioSource audioSource;
        /// <summary>
        /// time is effect-local seconds already multiplied by speed. nextDemo is the unscaled time
        /// after which demoLoop replays.
        /// </summary>
        float time, nextDemo;
        Texture currentCard;
        /// <summary>
        /// Holds x, y, width and height of the card sub-rectangle in normalized UVs. It is only
        /// sent to the shader for mode 1 surfaces.
        /// </summary>
        Vector4 uvRect = new(0,0,1,1);

        static readonly int Mode = Shader.PropertyToID("_Mode");
        static readonly int ColorID = Shader.PropertyToID("_Tint");
        static readonly int Alpha = Shader.PropertyToID("_Alpha");
        static readonly int Hole = Shader.PropertyToID("_Hole");
        static readonly int Curl = Shader.PropertyToID("_Curl");
        static readonly int Axis = Shader.PropertyToID("_Axis");
        static readonly int Metal = Shader.PropertyToID("_Metal");
        static readonly int ClipPlane = Shader.PropertyToID("_ClipPlane");
        static readonly int Facing = Shader.PropertyToID("_Facing");
        static readonly int LightDir = Shader.PropertyToID("_LightDir");
        static readonly int CardTex = Shader.PropertyToID("_MainTex");
        static readonly int CardUV = Shader.PropertyToID("_CardUV");
        static readonly int Outline = Shader.PropertyToID("_Outline");

        [System.Serializable]
        public class MaterialData
        {
            public string name;
            public float[] color;
            public float metal;
        }

        [System.Serializable]
        public class PartData
        {
            public string name;
            public string group;
            public int material;
            /// <summary>
            /// A flat list of 8 floats per vertex (position, normal, uv), read three vertices per
            /// triangle by MakeMesh.
            /// </summary>
            public float[] vertices;
        }

        [System.Serializable]
        public class ShardData
        {
            public string name;
            public float[] vertices;
            public float[] center;
            public float angle;
            /// <summary>
            /// Effect time at which the strip starts moving; before it the strip rests at its
            /// center.
            /// </summary>
            public float release;
            /// <summary>
            /// Varies each strip's spin rates and how fast it moves in depth.
            /// </summary>
            public float seed;
            public int band;
        }

        [System.Serializable]
        public class Geometry
        {
            /// <summary>
            /// EnsureInitialized accepts only version 1.
            /// </summary>
            public int version;
            public float duration;
            public float width;
            public float height;
            public float orthoHalfHeight;
            public MaterialData[] materials;
            public PartData[] parts;
            public ShardData[] shards;
        }

        /// <summary>
        /// Pairs a transform and renderer with its own property block, so objects sharing a
        /// material still get independent shader values.
        /// </summary>
        sealed class Item
        {
            public Transform transform;
            public MeshRenderer renderer;
            public readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        }

        void Start() { if (playOnStart) Play(demoCard); }
        /// <summary>
        /// Runs on unscaled time, so the effect keeps playing when Time.timeScale is zero.
        /// </summary>
        void Update()
        {
            if (!IsPlaying)
            {
                if (demoLoop && Time.unscaledTime >= nextDemo) Play(demoCard);
                return;
            }
            time += Time.unscaledDeltaTime * Mathf.Max(.01f, speed);
            // Compared against the unscaled data.duration because time already includes speed.
            if (time >= data.duration)
            {
                // Stop runs before the event, so listeners see IsPlaying false and may call Play
                // again.
                Stop();
                nextDemo = Time.unscaledTime + .8f;
                onCompleted.Invoke();
                return;
            }
            Evaluate(time);
        }

        public void Play(Texture losingCard) => Play(losingCard, new Rect(0,0,1,1));
        /// <summary>
        /// Restarts from zero even if already playing, replacing the card and UV rectangle.
        /// </summary>
        public void Play(Texture losingCard, Rect normalizedUV)
        {
            if (!losingCard) { Debug.LogError("Tolvack KO: supply the losing card texture.", this); return; }
            if (!EnsureInitialized()) return;
            currentCard = losingCard;
            uvRect = new Vector4(normalizedUV.x, normalizedUV.y, normalizedUV.width, normalizedUV.height);
            contents.gameObject.SetActive(true);
            IsPlaying = true;
            time = 0;
            // Evaluating at zero right away shows the start pose on the first frame instead of the
            // last pose from the previous run.
            Evaluate(0);
            if (playSound && machineSound)
            {
                // The audio source is created once on demand as fully 2D sound.
                if (!audioSource) { audioSource = gameObject.AddComponent<AudioSource>(); audioSource.playOnAwake = false; audioSource.spatialBlend = 0; }
                // Pitch follows speed so the sound stays in step with playback.
                audioSource.Stop(); audioSource.clip = machineSound; audioSource.pitch = speed; audioSource.volume = .65f; audioSource.Play();
            }
        }
        public void Stop()
        {
            IsPlaying = false;
            if (contents) contents.gameObject.SetActive(false);
            if (audioSource) audioSource.Stop();
        }
        /// <summary>
        /// Disabling hides the effect and silences it. A later Play resets time.
        /// </summary>
        void OnDisable() => Stop();
        void OnDestroy()
        {
            // Meshes built with new Mesh are not freed with their GameObjects, so they are
            // destroyed explicitly.
            foreach (var mesh in ownedMeshes) if (mesh) Destroy(mesh);
            if (contents) Destroy(contents.gameObject);
        }

        bool EnsureInitialized()
        {
            // An existing container doubles as the initialized flag. If any of the six assets is
            // missing, nothing is built and Play aborts.
            if (contents) return true;
            if (!geometryData || !metalMaterial || !outlineMaterial || !cardMaterial || !particleMaterial || !dustMaterial)
            {
                Debug.LogError("Tolvack KO: missing assets; see Resources/KOs/KO-Tolvack.prefab.", this); return false;
            }
            data = JsonUtility.FromJson<Geometry>(geometryData.text);
            if (data == null || data.version != 1) { Debug.LogError("Unsupported Tolvack geometry.", this); return false; }
            contents = new GameObject("TolvackKO_Generated").transform;
            contents.SetParent(transform, false);
            contents.gameObject.layer = gameObject.layer;

            // Each part gets two objects sharing one mesh: a metal surface and an outline pass.
            parts = new Item[data.parts.Length];
            outlines = new Item[data.parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                Mesh mesh = MakeMesh(data.parts[i].vertices, data.parts[i].name);
                parts[i] = MakeItem(data.parts[i].name, mesh, metalMaterial);
                outlines[i] = MakeItem(data.parts[i].name + "_Outline", mesh, outlineMaterial);
            }
            strips = new Item[data.shards.Length];
            for (int i = 0; i < strips.Length; i++)
                strips[i] = MakeItem(data.shards[i].name, MakeMesh(data.shards[i].vertices, data.shards[i].name), cardMaterial);
            // Two triangles forming a unit quad centered on the origin, in the same 8-float layout
            // as geometry data.
            var quad = new float[] { -.5f,-.5f,0,0,0,1,0,0, .5f,-.5f,0,0,0,1,1,0, .5f,.5f,0,0,0,1,1,1,
                                     -.5f,-.5f,0,0,0,1,0,0, .5f,.5f,0,0,0,1,1,1, -.5f,.5f,0,0,0,1,0,1 };
            Mesh sparkMesh = MakeMesh(quad, "ParticleQuad");
            // Fixed pools of 80 sparks and 12 dust puffs share one quad mesh. Evaluate derives
            // each one's timing from its index.
            sparks = new Item[80]; smoke = new Item[12];
            for (int i = 0; i < sparks.Length; i++) sparks[i] = MakeItem("Spark_" + i, sparkMesh, particleMaterial);
            for (int i = 0; i < smoke.Length; i++) smoke[i] = MakeItem("Dust_" + i, sparkMesh, dustMaterial);
            flash = MakeItem("PunctureFlash", sparkMesh, particleMaterial);
            return true;
        }

        /// <summary>
        /// n = length / 8. Leftover floats are ignored, and each three consecutive vertices form
        /// one triangle with no shared vertices.
        /// </summary>
        Mesh MakeMesh(float[] a, string label)
        {
            int n = a.Length / 8;
            var v = new Vector3[n]; var nr = new Vector3[n]; var u = new Vector2[n]; var tri = new int[n];
            for (int i = 0; i < n; i++)
            {
                int p = i * 8;
                v[i] = new Vector3(a[p+0], a[p+1], -a[p+2]);
                nr[i] = new Vector3(a[p+3], a[p+4], -a[p+5]);
                u[i] = new Vector2(a[p+6], a[p+7]);
            }
            // Reversing Z requires reversed winding.
            for (int i = 0; i < n; i += 3) { tri[i] = i; tri[i + 1] = i + 2; tri[i + 2] = i + 1; }
            var mesh = new Mesh { name = label, vertices = v, normals = nr, uv = u, triangles = tri };
            mesh.RecalculateBounds();
            // Pads the bounds by 2.4 in size per axis so culling does not drop meshes whose drawn
            // shape exceeds the raw vertices.
            var b = mesh.bounds; b.Expand(2.4f); mesh.bounds = b;
            ownedMeshes.Add(mesh);
            return mesh;
        }

        Item MakeItem(string label, Mesh mesh, Material material)
        {
            // Children share this object's layer and sit under contents, so hiding contents hides
            // them all.
            var go = new GameObject(label); go.layer = gameObject.layer; go.transform.SetParent(contents, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return new Item { transform = go.transform, renderer = r };
        }

        /// <summary>
        /// Smoothstep from a to b. For example, S(0, .24, .12): t = .5, giving .25 * 2 = .5.
        /// </summary>
        static float S(float a, float b, float t) { t = Mathf.Clamp01((t-a)/(b-a)); return t * t * (3 - 2 * t); }
        /// <summary>
        /// Mirroring Z reverses the sense of rotations about X and Y but not about Z, matching the
        /// flip in MakeMesh.
        /// </summary>
        static Quaternion RX(float radians) => Quaternion.AngleAxis(-radians * Mathf.Rad2Deg, Vector3.right);
        static Quaternion RY(float radians) => Quaternion.AngleAxis(-radians * Mathf.Rad2Deg, Vector3.up);
        static Quaternion RZ(float radians) => Quaternion.AngleAxis(radians * Mathf.Rad2Deg, Vector3.forward);
        static void Pose(Item item, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            item.transform.localPosition = position;
            item.transform.localRotation = rotation;
            item.transform.localScale = scale;
        }
        /// <summary>
        /// Below alpha .002 the renderer is disabled and no properties are written. Otherwise every
        /// property is rewritten on each call.
        /// </summary>
        void Surface(Item item, float mode, Color color, float alpha,
                     float hole = 0f, float curl = 0f, Vector3 axis = default,
                     float metal = 0f, float outline = 0f)
        {
            bool visible = alpha >= .002f;
            if (item.renderer.enabled != visible) item.renderer.enabled = visible;
            if (!visible) return;
            var props = item.props;
            props.SetFloat(Mode, mode);
            props.SetColor(ColorID, color);
            props.SetFloat(Alpha, alpha);
            props.SetFloat(Hole, hole);
            props.SetFloat(Curl, curl);
            props.SetVector(Axis, axis);
            props.SetFloat(Metal, metal);
            props.SetFloat(Outline, outline);
            // The clip plane faces this transform's -Z and passes through its position, offset by
            // .02 scaled by lossyScale.x.
            Vector3 normal = transform.TransformDirection(Vector3.back).normalized;
            float edge = .02f * transform.lossyScale.x;
            props.SetVector(ClipPlane, new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(normal, transform.position) + edge));
            props.SetVector(Facing, normal);
            props.SetVector(LightDir, transform.TransformDirection(new Vector3(-.6f, .85f, -1.3f)).normalized);
            // Only mode 1 surfaces, the card strips, receive the card texture and UV rectangle.
            if (mode == 1)
            {
                props.SetTexture(CardTex, currentCard);
                props.SetVector(CardUV, uvRect);
            }
            item.renderer.SetPropertyBlock(props);
        }
        void Evaluate(float t)
        {
            // reveal goes from 0 to 1 over the first .24 s. Scale rises from .96 to 1, and the y
            // offset moves from -.44 to -.14.
            float reveal = S(0, .24f, t);
            // Shake rises between .22 and .45 s and fades between .5 and .9 s, peaking at .012
            // times vibration.
            float jolt = S(.22f, .45f, t) * (1 - S(.5f, .9f, t)) * .012f * vibration;
            float revealScale = .96f + .04f * reveal;
            var cameraJolt = new Vector3(jolt * Mathf.Sin(t * 139),
                                         -.14f - (1f - reveal) * .3f + jolt * Mathf.Cos(t * 127), 0);

            var reveal2d = new Vector2(S(.46f, 1.37f, t), 0);
            // The card hole opens to .67 between .46 and 1.37 s.
            float holeAmount = .67f * reveal2d.x;
            for (int i = 0; i < strips.Length; i++)
            {
                var shard = data.shards[i];
                // Age stays zero until release, so an unreleased strip keeps its rest pose.
                float age = Mathf.Max(0, t - shard.release);
                // Flight grows quadratically along the strip angle and drop linearly across it.
                // For example, age .5 and spread 1 give flight .775 and drop 1.4, with a further
                // -.375 on y from the 1.5·age² gravity term.
                float angle = shard.angle, flight = age * age * 3.1f * debrisSpread, drop = age * 2.8f * debrisSpread;
                Vector3 center = new Vector3(shard.center[0], shard.center[1], 0) +
                                 new Vector3(Mathf.Cos(angle) * flight - Mathf.Sin(angle) * drop,
                                             Mathf.Sin(angle) * flight + Mathf.Cos(angle) * drop - 1.5f * age * age,
                                             -age * (.5f + shard.seed * 1.8f));
                Quaternion rot = Quaternion.identity;
                if (age > 0) rot = RZ(age * (5 + shard.seed * 10)) * RX(age * (5 + shard.seed * 9)) * RY(age * (3 + shard.seed * 4));
                Pose(strips[i], cameraJolt + center * revealScale, rot, Vector3.one * revealScale);
                // Strips fade out between ages .72 and 1.36, curl fully within .3 s, and curl
                // along their outward direction.
                Surface(strips[i], 1, Color.white, 1 - S(.72f, 1.36f, age), holeAmount,
                           S(0f, .3f, age), new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0));
            }

            // z = -impact: 2.17 at start, -.38 from 1.42 s, then 2.62 after 2.78 s.
            float impact = -2.17f + 2.55f * S(.4f, 1.42f, t) - 3f * S(2.1f, 2.78f, t);
            float hit = .013f * vibration * S(.45f, .8f, t) * (1f - S(2.04f, 2.4f, t));
            var mechamorphPosition = new Vector3(-.19f + hit * Mathf.Sin(t * 157), -.24f + hit * Mathf.Cos(t * 137), -impact);
            var mechamorphRotation = RX(-.18f) * RY(.55f);
            // The rotor turns slowly, then accelerates after .4 s and again after .95 s. At t = 1
            // the angle is 3.5 + 5.04 + .095 ≈ 8.64 rad.
            float rotorAngle = 3.5f * t + 14f * Mathf.Pow(Mathf.Max(t - .4f, 0), 2) + 38f * Mathf.Pow(Mathf.Max(t - .95f, 0), 2);
            for (int i = 0; i < parts.Length; i++)
            {
                var part = data.parts[i];
                var material = data.materials[part.material];
                // Only parts in the group "rotor" spin, about their local Z after the shared tilt.
                Quaternion rotation = mechamorphRotation * (part.group == "rotor" ? RZ(rotorAngle) : Quaternion.identity);
                Pose(parts[i], mechamorphPosition, rotation, Vector3.one);
                Pose(outlines[i], mechamorphPosition, rotation, Vector3.one);
                // Outlines use mode 4 in black with width .009. Parts use mode 0 with their
                // material color and metal value.
                Surface(outlines[i], 4, Color.black, 1, 0, 0, default, 0, .009f);
                Surface(parts[i], 0, new Color(material.color[0], material.color[1], material.color[2]),
                        1, 0, 0, default, material.metal, 0);
            }

            // Transient impact sparks and residual dust, without any persistent VFX object.
            for (int i = 0; i < sparks.Length; i++)
            {
                // Birth times cycle every 23 indices from .46 to about 1.59 s. Each spark lives
                // .46 s.
                float born = .46f + (i % 23) / 23f * 1.18f;
                float age = t - born;
                if (age <= 0 || age >= .46f) { sparks[i].renderer.enabled = false; continue; }
                // The radius starts larger for later births and grows with age at an
                // index-dependent rate.
                float angle = i * 2.399963f, radius = .1f + .3f * S(.46f, 1.3f, born) + age * (3.1f + i % 5 * .49f);
                Pose(sparks[i], new Vector3(Mathf.Cos(angle) * radius, -.14f + Mathf.Sin(angle) * radius - .9f * age * age, -(.12f + .15f * Mathf.Sin(i))),
                     RZ(angle), new Vector3(.15f + age * .55f, .032f, 1));
                Surface(sparks[i], 2, new Color(1, .68f, .27f), (1 - age / .46f) * 1.2f);
            }
            Pose(flash, new Vector3(0, -.14f, -.6f), Quaternion.identity, Vector3.one * .65f);
            // The flash is a triangular pulse peaking at .8 at .495 s, visible from .44 to .55 s.
            Surface(flash, 2, new Color(1, .73f, .38f), Mathf.Max(0, 1 - Mathf.Abs(t - .495f) / .055f) * .8f);
            for (int i = 0; i < smoke.Length; i++)
            {
                // A puff is born every .12 s from .48 s and lives 1.2 s, so the last one ends at
                // 3.0 s.
                float born = .48f + i * .12f, age = t - born;
                if (age <= 0 || age >= 1.2f) { smoke[i].renderer.enabled = false; continue; }
                float ang = i * 2.399963f, rad = .36f + age * .65f, size = .35f + age * .85f;
                Pose(smoke[i], new Vector3(Mathf.Cos(ang) * rad, -.14f + Mathf.Sin(ang) * rad + age * .35f, -.03f),
                     Quaternion.identity, Vector3.one * size);
                Surface(smoke[i], 3, new Color(.3f, .34f, .35f), (1 - age / 1.2f) * .085f);
            }
        }
    }
}
