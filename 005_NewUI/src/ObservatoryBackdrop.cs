/*
 * Runs a real-time coroutine loop that waits a random pause, loads the frame sheets, glitches into
 * the first frame, steps frames by elapsed time, glitches back to the still and unloads the
 * sheets. The sky and a separate storm quad are driven only through property blocks. The fields
 * shown and shownST record whichever picture and UV window is current, so the glitch bands and the
 * shake can sample and nudge it. Each LateUpdate re-squares the sky over the camera's ground
 * footprint and, when the storm quad hangs off the deck, refits it over the opening and recomputes
 * the crop that ApplyAnim folds into every frame.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Animated observatory scrying bowl. After a random pause it plays one pass of a Leviathan-eye storm.
/// The storm comes from a set of frame sheets and shows on a quad fitted over the deck's opening.
/// A timed glitch covers the switch into and out of each pass. Coloured horizontal bands slice the
/// picture while the layer jolts sideways. The picture swaps mid-glitch, and then the bands fade out.
/// The static backdrop is restored once the pass has played out.
/// </summary>
[DefaultExecutionOrder(50)]
public class ObservatoryBackdrop : MonoBehaviour {

    /// <summary>
    /// Twelve steps of GLITCH_STEP real seconds make one glitch last about 0.4 s; the step numbers
    /// 6 and 9 in Glitch depend on this count.
    /// </summary>
    const int   GLITCH_STEPS = 12;
    const float GLITCH_STEP  = 0.033f;

    /// <summary>
    /// Indexed by band number, so it needs at least BANDS entries.
    /// </summary>
    static readonly Color[] BAND_TINTS = {
        new Color(1.0f, 0.20f, 0.25f, 0.85f), new Color(0.20f, 0.95f, 1.0f, 0.85f), new Color(1.0f, 1.0f, 1.0f, 0.7f),
        new Color(1.0f, 0.20f, 0.25f, 0.85f), new Color(0.20f, 0.95f, 1.0f, 0.85f), new Color(1.0f, 0.85f, 0.10f, 0.8f),
        new Color(1.0f, 1.0f, 1.0f, 0.7f),    new Color(0.20f, 0.95f, 1.0f, 0.85f)
    };

    const int BANDS = 8;

    [SerializeField] Texture2D still;
    [SerializeField] string sheetsPath = "Rift/Observatory/ObservatoryLeviathan_";
    /// <summary>
    /// With columns 4 each sheet holds 16 cells, so 4 sheets cover 64 frames exactly; at 16 fps a
    /// pass lasts 4 seconds.
    /// </summary>
    [SerializeField] int sheetCount = 4;
    [SerializeField] int columns = 4;
    [SerializeField] int frameCount = 64;
    [SerializeField] float fps = 16f;
    [SerializeField] Material glitchMaterial;
    [SerializeField] Material animMaterial;
    /// <summary>
    /// Used only in the fallback layout where the storm quad stays a child of this quad.
    /// </summary>
    [SerializeField] float animScale = 0.66f;
    [SerializeField] Vector2 pause = new Vector2(18f, 40f);
    // The deck's opening, as a normalized rect in the arena's local space.
    [SerializeField] Rect arenaWindow = new Rect(0.1525f, 0.165f, 0.6975f, 0.645f);
    [SerializeField] float coverMargin = 0.03f;
    /// <summary>
    /// Width over height of the picture in one cell, used so the crop covers the quad without
    /// stretching.
    /// </summary>
    [SerializeField] float animAspect = 1.0f;
    [SerializeField] Vector2 animFocus = new Vector2(0.57f, 0.6f);
    [SerializeField] RiftArena2D arena;

    Renderer sky, anim;
    MaterialPropertyBlock block, animBlock;
    Renderer[] bands;
    MaterialPropertyBlock bandBlock;
    /// <summary>
    /// Picture and UV scale-offset currently on screen, from either layer; Glitch samples them for
    /// the bands and Shake offsets them.
    /// </summary>
    Texture shown;
    Vector4 shownST = new Vector4(1, 1, 0, 0);
    /// <summary>
    /// Cover crop as (scale u, scale v, offset u, offset v) inside one cell; appliedCrop is what
    /// ApplyAnim last sent.
    /// </summary>
    Vector4 animCrop = new Vector4(1, 1, 0, 0), appliedCrop = new Vector4(1, 1, 0, 0);
    float animShake;
    Coroutine loop;

    void Awake() {
        sky = GetComponent<Renderer>();
        // Searches the parent's whole subtree, inactive objects included, so the arena can be a
        // sibling.
        if (arena == null && transform.parent != null) arena = transform.parent.GetComponentInChildren<RiftArena2D>(true);
        block = new MaterialPropertyBlock();
        bandBlock = new MaterialPropertyBlock();
        animBlock = new MaterialPropertyBlock();

        {
            var a = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(a.GetComponent<Collider>());
            a.name = "Leviathan";
            a.layer = gameObject.layer;
            if (arena != null && transform.parent != null) {
                // parented to the deck so its window re-fits the opening whenever the deck settles
                a.transform.SetParent(transform.parent, false);
            } else {
                a.transform.SetParent(transform, false);
                a.transform.localPosition = new Vector3(0, 0, -0.02f);
                a.transform.localScale = new Vector3(animScale, animScale, 1);
            }
            anim = a.GetComponent<Renderer>();
            anim.sharedMaterial = animMaterial != null ? animMaterial : sky.sharedMaterial;
            anim.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            anim.receiveShadows = false;
            anim.enabled = false;
        }

        bands = new Renderer[BANDS];
        for (int i = 0; i < BANDS; i++) {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(g.GetComponent<Collider>());
            g.name = "GlitchBand";
            g.layer = gameObject.layer;
            // As children of the sky quad, bands are positioned in its unit space from -0.5 to
            // 0.5.
            g.transform.SetParent(transform, false);
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = glitchMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.enabled = false;
            bands[i] = r;
        }
        Show(still, new Vector4(1, 1, 0, 0));
    }

    void OnEnable() {
        // With rich motion off no loop starts, though PlayNow can still start one.
        if (!Scene3DUi.Instance.RichBackdropMotion) return;
        loop = StartCoroutine(Loop(-1f));
    }

    void OnDisable() {
        if (loop != null) { StopCoroutine(loop); loop = null; }
        foreach (Renderer r in bands) if (r != null) r.enabled = false;
        if (anim != null) anim.enabled = false;
        // Stopping mid-pass can leave the storm visible or the sky shifted, so the plain still is
        // restored.
        Show(still, new Vector4(1, 1, 0, 0));
    }

    void OnDestroy() {                              // may be childed to the deck, so destroy it explicitly
        // When parented to the deck the storm quad is not under this object and would outlive it.
        if (anim != null) Destroy(anim.gameObject);
    }

    // Play one storm pass now, out of turn.
    public void PlayNow() {
        if (!isActiveAndEnabled) return;
        if (loop != null) StopCoroutine(loop);
        loop = StartCoroutine(Loop(0f));
    }

    IEnumerator Loop(float firstWait = -1f) {
        // A negative firstWait draws a random pause; zero plays at once.
        float wait = firstWait >= 0f ? firstWait : Random.Range(pause.x, pause.y);
        while (true) {
            yield return new WaitForSecondsRealtime(wait);
            yield return PlayPass();
            wait = Random.Range(pause.x, pause.y);
        }
    }

    // One full storm pass, glitched on both sides of the swap.
    IEnumerator PlayPass() {
        var sheets = new Texture2D[sheetCount];
        for (int s = 0; s < sheetCount; s++) {
            sheets[s] = Resources.Load<Texture2D>(sheetsPath + s);
            // A missing sheet ends the pass before anything changes on screen; the loop then waits
            // for the next attempt.
            if (sheets[s] == null) yield break;
        }
        int perSheet = columns * columns;
        float cell = 1f / columns;
        // Cells run left to right, top to bottom, while v starts at the bottom. For columns 4 and
        // f 5: column 1, row 1, scale 0.25, offset (0.25, 1 - 2*0.25 = 0.5).
        Vector4 CellST(int f) {
            int ci = f % perSheet;
            return new Vector4(cell, cell, (ci % columns) * cell, 1f - (ci / columns + 1) * cell);
        }

        yield return Glitch(delegate {
            ShowFrame(sheets[0], CellST(0));
        });

        float start = Time.realtimeSinceStartup;
        int held = -1;
        for (;;) {
            // The index comes from elapsed real time, so slow frames skip cells rather than
            // stretching the pass; 2.3 s at 16 fps is frame 36.
            int f = Mathf.FloorToInt((Time.realtimeSinceStartup - start) * fps);
            if (f >= frameCount) break;
            if (f != held) {
                // If frameCount exceeds all sheets' cells, the last sheet is clamped and its cells
                // repeat.
                ShowFrame(sheets[Mathf.Min(f / perSheet, sheetCount - 1)], CellST(f));
                held = f;
            }
            yield return null;
        }

        // Glitch out of the storm and back to the still.
        yield return Glitch(delegate {
            // The sky underneath kept the still texture throughout, so hiding the storm and
            // resetting shown is enough for the bands and Shake to use the still again.
            anim.enabled = false;
            animShake = 0f;
            shown = still;
            shownST = new Vector4(1, 1, 0, 0);
        });
        // Unloaded only after the outgoing glitch, since the bands sample the frame until the
        // swap.
        foreach (var t in sheets) Resources.UnloadAsset(t);
    }

    IEnumerator Glitch(System.Action swap) {
        // With glitches switched off in settings the swap happens at once; with no settings
        // manager the glitch plays.
        if (SettingsMng.Instance != null && !SettingsMng.Instance.CurrentRiftGlitches) { swap(); yield break; }
        for (int s = 1; s <= GLITCH_STEPS; s++) {
            // Steps 1 to 5 slice the old picture and step 6 onward the new one, because the bands
            // sample shown.
            if (s == 6) swap();                         // picture changes mid-glitch
            // Full alpha through step 9, then 2/3, 1/3, and 0 at step 12, which hides every band.
            float amt = s < 9 ? 1f : (GLITCH_STEPS - s) / 3f;
            for (int i = 0; i < BANDS; i++) {
                float y = Random.Range(0f, 0.9f);
                float h = Random.Range(0.03f, 0.12f);
                float shift = Random.Range(-0.08f, 0.08f);
                Transform bt = bands[i].transform;
                // y and h are in the sky's 0..1 range; adding h/2 and subtracting 0.5 centres the
                // band so it spans y to y+h.
                bt.localPosition = new Vector3(shift, y + h * 0.5f - 0.5f, -0.05f);
                bt.localScale = new Vector3(Random.Range(0.6f, 1.2f), h, 1);
                Color c = BAND_TINTS[i]; c.a *= amt;
                bandBlock.SetTexture("_MainTex", shown);
                // Maps each band onto the part of the picture beneath it: its size scales the UV
                // window, and its left edge (0.5 + shift minus half its width) plus a small random
                // slip becomes the offset, so slices look displaced sideways.
                bandBlock.SetVector("_MainTex_ST", new Vector4(shownST.x * bt.localScale.x, shownST.y * h, shownST.z + (0.5f + shift - bt.localScale.x * 0.5f + Random.Range(-0.05f, 0.05f)) * shownST.x, shownST.w + y * shownST.y));
                bandBlock.SetColor("_Color", c);
                bands[i].SetPropertyBlock(bandBlock);
                bands[i].enabled = amt > 0.01f;
            }
            Shake(Random.Range(-0.02f, 0.02f));
            yield return new WaitForSecondsRealtime(GLITCH_STEP);
        }
        foreach (Renderer r in bands) r.enabled = false;
        Shake(0f);
    }

    // Horizontal jolt of whichever layer is showing.
    void Shake(float dx) {
        // The storm keeps the jolt in animShake so later crop updates retain it.
        if (anim.enabled) { animShake = dx; ApplyAnim(); return; }
        block.SetVector("_MainTex_ST", shownST + new Vector4(0, 0, dx * shownST.x, 0));
        sky.SetPropertyBlock(block);
    }

    void ShowFrame(Texture tex, Vector4 st) {
        if (tex == null) return;
        shown = tex; shownST = st;
        animBlock.SetTexture("_MainTex", tex);
        animBlock.SetColor("_Color", Color.white);
        anim.enabled = true;
        ApplyAnim();
    }

    // Apply the current frame cell to the storm layer, cut down by the cover crop and offset by the shake.
    void ApplyAnim() {
        Vector4 st = shownST;
        // The crop nests inside the cell. Cell 0.25 at (0.25, 0.5) with crop (1, 0.5, 0, 0.35)
        // gives (0.25, 0.125, 0.25, 0.5875).
        animBlock.SetVector("_MainTex_ST", new Vector4(st.x * animCrop.x, st.y * animCrop.y,
            st.z + st.x * (animCrop.z + animShake * animCrop.x), st.w + st.y * animCrop.w));
        // Passes the uncropped cell's bounds as (uMin, vMin, uMax, vMax).
        animBlock.SetVector("_Cell", new Vector4(st.z, st.w, st.z + st.x, st.w + st.y));
        anim.SetPropertyBlock(animBlock);
        appliedCrop = animCrop;
    }

    void Show(Texture tex, Vector4 st) {
        if (tex == null) return;
        shown = tex; shownST = st;
        block.SetTexture("_MainTex", tex);
        block.SetVector("_MainTex_ST", st);
        block.SetColor("_Color", Color.white);
        sky.SetPropertyBlock(block);
    }

    // Keep it exactly filling the on-screen plane however the camera or rig moves; cover, never stretch.
    void LateUpdate() {
        Camera c = RiftScene.Instance != null && RiftScene.Instance.MainCamera != null
            ? RiftScene.Instance.MainCamera : Camera.main;
        if (c == null) return;
        Plane plane = new Plane(Vector3.up, transform.position);
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        int hits = 0;
        for (int i = 0; i < 4; i++) {
            Ray ray = c.ViewportPointToRay(new Vector3(i % 2, i / 2, 0f));
            if (plane.Raycast(ray, out float d)) {
                Vector3 p = ray.GetPoint(d);
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
                hits++;
            }
        }
        // If a corner ray misses the plane, such as one above the horizon, the footprint is
        // unbounded, so the previous fit stays.
        if (hits < 4) return;
        // For x -8..8 and z 2..14 the side is 16 * 1.06 = 16.96.
        float side = Mathf.Max(maxX - minX, maxZ - minZ) * 1.06f;
        transform.position = new Vector3((minX + maxX) * 0.5f, transform.position.y, (minZ + maxZ) * 0.5f);
        Vector3 ps = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
        // Parent z scale divides the quad's second axis, matching a quad lying in the horizontal
        // plane.
        transform.localScale = new Vector3(side / ps.x, side / ps.z, 1f);

        FitAnimToArena(c, plane);
    }

    // Fit the storm quad over the deck's opening as seen from the camera, facing the camera and placed
    // in front of the sky plane, then crop the frame so it covers the opening without stretching.
    void FitAnimToArena(Camera cam, Plane skyPlane) {
        if (anim == null || !anim.enabled || arena == null || anim.transform.parent == transform) return;
        Transform win = arena.transform, camT = cam.transform;
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue, maxD = 0f;
        for (int i = 0; i < 4; i++) {
            float lx = arenaWindow.xMin + (i % 2) * arenaWindow.width;
            float ly = arenaWindow.yMin + (i / 2) * arenaWindow.height;
            Vector3 v = cam.WorldToViewportPoint(win.TransformPoint(new Vector3(lx - 0.5f, ly - 0.5f, 0f)));
            // A corner behind the camera has no usable projection, so the last fit is kept.
            if (v.z <= 0f) return;
            minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
            minY = Mathf.Min(minY, v.y); maxY = Mathf.Max(maxY, v.y);
            maxD = Mathf.Max(maxD, v.z);
        }
        // For width 0.6 and margin 0.03, 0.009 is added on each side.
        float padX = (maxX - minX) * coverMargin * 0.5f, padY = (maxY - minY) * coverMargin * 0.5f;
        minX = Mathf.Max(minX - padX, -0.005f); maxX = Mathf.Min(maxX + padX, 1.005f);
        minY = Mathf.Max(minY - padY, -0.005f); maxY = Mathf.Min(maxY + padY, 1.005f);
        if (maxX <= minX || maxY <= minY) return;

        Vector3 camPos = camT.position, camFwd = camT.forward;
        float near = float.MaxValue;
        for (int i = 0; i < 4; i++) {
            Ray r = cam.ViewportPointToRay(new Vector3(i % 2 == 0 ? minX : maxX, i / 2 == 0 ? minY : maxY, 0f));
            if (!skyPlane.Raycast(r, out float d)) return;
            near = Mathf.Min(near, Vector3.Dot(r.GetPoint(d) - camPos, camFwd));
        }
        // Midway between the window's farthest corner and the sky when there is room (10 and 30
        // give 20), else just short of the sky (8 gives 7.92), keeping the storm in front.
        float dist = near > maxD ? (maxD + near) * 0.5f : near * 0.99f;
        Vector3 bl = cam.ViewportToWorldPoint(new Vector3(minX, minY, dist));
        Vector3 br = cam.ViewportToWorldPoint(new Vector3(maxX, minY, dist));
        Vector3 tr = cam.ViewportToWorldPoint(new Vector3(maxX, maxY, dist));
        float w = Vector3.Distance(bl, br), h = Vector3.Distance(br, tr);

        Transform at = anim.transform;
        at.SetPositionAndRotation((bl + tr) * 0.5f, camT.rotation);
        Vector3 pscale = at.parent.lossyScale;
        at.localScale = new Vector3(w / Mathf.Max(0.0001f, pscale.x), h / Mathf.Max(0.0001f, pscale.y), 1f);

        float asp = Mathf.Max(0.01f, animAspect), ww = w / Mathf.Max(0.0001f, h);
        // A quad wider than the picture crops height, otherwise width: ww 1.6 and asp 1 give cu 1,
        // cv 0.625.
        float cu = ww >= asp ? 1f : ww / asp, cv = ww >= asp ? asp / ww : 1f;
        // Centres the crop on animFocus inside the cell; cv 0.625 with focus y 0.6 gives v offset
        // 0.2875.
        animCrop = new Vector4(cu, cv,
            Mathf.Clamp(animFocus.x - cu * 0.5f, 0f, 1f - cu),
            Mathf.Clamp(animFocus.y - cv * 0.5f, 0f, 1f - cv));
        // ShowFrame applies the crop with each new frame, so only a changed crop needs re-sending
        // here.
        if (animCrop != appliedCrop) ApplyAnim();
    }
}
