using UnityEngine;
using UnityEngine.Video;

// The back of the board: the day/night cycle, shown as the shader's blend
// between two moments either side of the clock's 'now'.
//
// On a device: one paused VideoPlayer seeks the cycle's frames, each blitted
// into one of two RTs that the blend reads.
//
// In the web build: the cycle's still moments, loaded from Resources, blended
// directly.
[RequireComponent(typeof(SpriteRenderer))]
public class DynamicDayNightBackground : MonoBehaviour
{
    [Tooltip("Resources path of this background's cycle video.")]
    public string ClipResource = "Backgrounds/ClintCityDayNight";

    [Tooltip("Real seconds between two decoded moments; the picture fades from one to the next.")]
    [Range(10f, 600f)] public float StepSeconds = 60f;

    [Tooltip("Same, on low-end devices: fewer decodes.")]
    [Range(60f, 1800f)] public float LowEndStepSeconds = 600f;

    [Tooltip("Widest decode, in pixels: a phone needs less than the source.")]
    public int MaxWidth = 1920;

    [Tooltip("Below this much memory (MB) the background stays the static one.")]
    public int StaticBelowMemoryMB = 2000;

    bool LowEnd => SystemInfo.systemMemorySize < 3000;
    static readonly int PrevId = Shader.PropertyToID("_PrevTex");
    static readonly int NextId = Shader.PropertyToID("_NextTex");
    static readonly int BlendId = Shader.PropertyToID("_Blend");

    SpriteRenderer sr;
    Sprite ownSprite;
    Sprite originalSprite;
    Material mat;
    Material originalMat;
    VideoPlayer vp;             // device only
    RenderTexture prevRT, nextRT;
    Texture2D spriteTex;
    bool ready, fetching, seekDone, pausedOnce;
    Camera fitCam;
    long readyFrame = -1;
    long keyIndex = -1;
    float shownOverride = -1f;

    [Tooltip("Web build only: Resources folder of the cycle's still moments, in order by name.")]
    public string KeysResource = "Backgrounds/DayNightKeys";
    Texture2D[] keys;
    int keyShown = -1;

    void OnEnable()
    {
        sr = GetComponent<SpriteRenderer>();
        // Devices short of memory keep the static background.
        if (Application.platform != RuntimePlatform.WebGLPlayer
            && SystemInfo.systemMemorySize < StaticBelowMemoryMB)
        {
            enabled = false;
            return;
        }
        // Setup runs only once; a later enable reuses the material and textures.
        if (mat == null && !Setup()) { enabled = false; return; }
        Apply();
        // The next LateUpdate sees a changed step and, with no previous step known, fetches both
        // moments rather than copying one.
        keyIndex = -1;           // resume: one fetch targets the right moment
        if (ready) Resync();
    }

    // The cycle leaves view (another scene, the background turned off):
    // stop fetching and pause the decoder.
    void OnDisable()
    {
        StopAllCoroutines();
        fetching = false;
        if (vp != null && vp.isActiveAndEnabled) vp.Pause();
    }

    bool Setup()
    {
        Shader shader = Shader.Find("Hidden/UR/DayNightBlend");
        if (shader == null) return false;
        mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };

        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            // Web build: the still moments, already sized, loaded from
            // Resources — no decoder anywhere in this background's life.
            keys = Resources.LoadAll<Texture2D>(KeysResource);
            // A blend needs two moments; with fewer the component turns itself off.
            if (keys == null || keys.Length < 2) return false;
            // Ordinal name order fixes the cycle order whatever order LoadAll returns.
            System.Array.Sort(keys, (a, b) =>
                string.CompareOrdinal(a.name, b.name));
            MakeShape(keys[0].width, keys[0].height);
            ready = true;
            return true;
        }

        VideoClip clip = Resources.Load<VideoClip>(ClipResource);
        if (clip == null) return false;
        // Only downscales: a 3840-wide clip with MaxWidth 1920 gives scale 0.5; a narrower clip
        // keeps its size, never below 16 pixels.
        float scale = Mathf.Min(1f, MaxWidth / (float)clip.width);
        int cw = Mathf.Max(16, Mathf.RoundToInt(clip.width * scale));
        int ch = Mathf.Max(16, Mathf.RoundToInt(clip.height * scale));
        prevRT = NewRT(cw, ch, "DayNight prev");
        nextRT = NewRT(cw, ch, "DayNight next");
        mat.SetTexture(PrevId, prevRT);
        mat.SetTexture(NextId, nextRT);
        MakeShape(cw, ch);

        var go = new GameObject("DayNight Decoder");
        go.transform.SetParent(transform, false);
        vp = go.AddComponent<VideoPlayer>();
        vp.playOnAwake = false;
        vp.isLooping = false;
        vp.audioOutputMode = VideoAudioOutputMode.None;
        // APIOnly: frames reach vp.texture and are copied by hand into the two targets.
        vp.renderMode = VideoRenderMode.APIOnly;
        vp.skipOnDrop = true;
        vp.clip = clip;
        vp.seekCompleted += _ => seekDone = true;
        vp.sendFrameReadyEvents = true;
        vp.frameReady += (_, f) => readyFrame = f;
        vp.prepareCompleted += _ =>
        {
            // The callback can arrive after the component is destroyed; Unity's null check catches
            // that.
            if (this == null) return;
            ready = true;
            if (isActiveAndEnabled) Resync();
        };
        vp.Prepare();
        return true;
    }

    // Web build: the two still moments either side of now, the shader's blend
    // between them — no decoding, no seeking, nothing in flight.
    void UpdateKeys()
    {
        // With 24 stills and progress 0.5, pos is 12.0: still 12 blends toward 13. The last still
        // blends into the first.
        float pos = Mathf.Repeat(ClintCityTimeManager.CycleProgress, 1f)
                    * keys.Length;
        // Guards pos equal to the length from float rounding.
        int i = Mathf.Min(keys.Length - 1, (int)pos);
        if (i != keyShown)
        {
            keyShown = i;
            mat.SetTexture(PrevId, keys[i]);
            mat.SetTexture(NextId, keys[(i + 1) % keys.Length]);
        }
        mat.SetFloat(BlendId, pos - i);
    }

    // A small plain white sprite of the picture's shape; the blend material
    // paints over it.
    void MakeShape(int w, int h)
    {
        // An eighth of the picture's size is enough, as the shader draws the real image; never
        // under 2×2.
        spriteTex = new Texture2D(Mathf.Max(2, w / 8), Mathf.Max(2, h / 8),
                                  TextureFormat.RGBA32, false)
        { name = "DayNight shape" };
        var px = new Color32[spriteTex.width * spriteTex.height];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
        spriteTex.SetPixels32(px);
        spriteTex.Apply(false, true);
        ownSprite = Sprite.Create(spriteTex, new Rect(0, 0, spriteTex.width, spriteTex.height),
                                  new Vector2(0.5f, 0.5f), 100f);
    }

    static RenderTexture NewRT(int w, int h, string name)
    {
        var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = name };
        rt.Create();
        return rt;
    }

    void Apply()
    {
        if (sr == null || ownSprite == null) return;
        if (sr.sprite != ownSprite)
        {
            // The first original is kept so OnDestroy can restore it, even if Apply replaces the
            // sprite again.
            if (originalSprite == null) originalSprite = sr.sprite;
            sr.sprite = ownSprite;
            Fit();
        }
        if (sr.sharedMaterial != mat)
        {
            if (originalMat == null) originalMat = sr.sharedMaterial;
            sr.sharedMaterial = mat;
        }
    }

    // Cover the view of the first camera that sees this layer, with a little
    // margin, whether it is orthographic or not.
    void Fit()
    {
        if (fitCam == null)
        {
            foreach (var c in Camera.allCameras)
                if (c.targetTexture == null && ((c.cullingMask >> gameObject.layer) & 1) != 0)
                { fitCam = c; break; }
        }
        if (fitCam == null || sr.sprite == null) return;
        transform.localScale = Vector3.one;
        float h = fitCam.orthographic
            ? fitCam.orthographicSize * 2f
            : 2f * Mathf.Abs(fitCam.transform.position.z)
                 * Mathf.Tan(fitCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float w = h * fitCam.aspect;
        Vector2 size = sr.sprite.bounds.size;
        if (size.x <= 0f || size.y <= 0f) return;
        // Max of both ratios covers the view on both axes; the 10% margin hides edges.
        transform.localScale = Vector3.one * (Mathf.Max(w / size.x, h / size.y) * 1.1f);
        // On top of the camera's view centre, not the scene origin.
        Vector3 target =
            new Vector3(fitCam.transform.position.x, fitCam.transform.position.y, transform.position.z);
        // Moves by the offset of the drawn bounds, so a sprite whose centre is off its pivot still
        // lands centred.
        transform.position += target - sr.bounds.center;
    }

    // Time jumps: put the picture back in step at once.
    void Resync()
    {
        keyIndex = -1;
        shownOverride = -1f;
    }

    void OnApplicationPause(bool paused)
    {
        // A coroutine cut short leaves fetching set, which would block every later fetch; clearing
        // it lets the next frame start afresh.
        if (paused) { StopAllCoroutines(); fetching = false; }
        else Resync();
    }

    void OnApplicationFocus(bool focus) { if (focus) Resync(); }

    void LateUpdate()
    {
        // Off-screen, nothing ticks or decodes.
        if (!ready || sr == null || !sr.isVisible) return;
        Apply();
        ClintCityTimeManager.Tick();

        // The web branch returns before the decoder paths, where vp is null.
        if (keys != null) { UpdateKeys(); return; }   // web: stills + blend only
        if (fetching) return;

        float p = ClintCityTimeManager.CycleProgress;
        if (ClintCityTimeManager.OverrideProgress.HasValue)
        {
            // The override shows one exact frame, fetched only when it moves by more than 0.0005
            // of the cycle.
            if (Mathf.Abs(p - shownOverride) > 0.0005f)
            {
                shownOverride = p;
                StartCoroutine(Fetch(p, nextRT, true));
            }
            return;
        }
        // Leaving an override: both targets hold its frame, so both moments are fetched again.
        if (shownOverride >= 0f) keyIndex = -1;
        shownOverride = -1f;

        float stepLen = LowEnd ? LowEndStepSeconds : StepSeconds;
        double t = (double)p * ClintCityTimeManager.CycleSeconds;
        // With stepLen 60 and t 150, k is 2 and blend 0.5: halfway from the moment at 120 s to 180
        // s.
        long k = (long)(t / stepLen);
        float blend = (float)((t - k * stepLen) / stepLen);

        if (k != keyIndex)
        {
            // Only a step to the very next moment can reuse the fetched future as the new past;
            // any jump refetches both.
            bool oneStep = keyIndex >= 0 && k == keyIndex + 1;
            keyIndex = k;
            StartCoroutine(Advance(k, stepLen, oneStep));
            return;
        }
        mat.SetFloat(BlendId, blend);
    }

    System.Collections.IEnumerator Advance(long k, float step, bool oneStep)
    {
        float cycle = ClintCityTimeManager.CycleSeconds;
        if (oneStep) Graphics.Blit(nextRT, prevRT);   // the new past is the old future
        else yield return Fetch(Mathf.Repeat(k * step / cycle, 1f), prevRT, false);
        yield return Fetch(Mathf.Repeat((k + 1) * step / cycle, 1f), nextRT, false);
        // Blend starts at 0 on the new past and climbs as LateUpdate resumes.
        mat.SetFloat(BlendId, 0f);
    }

    // One moment of the cycle into 'dest'.
    System.Collections.IEnumerator Fetch(float progress, RenderTexture dest, bool showNow)
    {
        fetching = true;
        long frames = (long)vp.frameCount;
        // Progress maps onto frames 0..frameCount-1; a one-frame clip always seeks frame 0.
        long target = frames > 1
            ? (long)Mathf.Round(Mathf.Clamp01(progress) * (frames - 1))
            : 0;
        readyFrame = -1;
        seekDone = false;
        if (!pausedOnce)
        {
            // Play is asked once; the player then sits paused between fetches.
            vp.Play();
            vp.Pause();
            pausedOnce = true;
        }
        vp.frame = target;
        float waited = 0f;
        // Gives up after 2 real seconds and copies whatever texture the player holds, so a missed
        // frame event cannot stall the cycle.
        while (readyFrame != target && waited < 2f)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        if (vp.texture != null) Graphics.Blit(vp.texture, dest);
        // Copied into both targets with blend 1, so the override moment shows at once whichever
        // target the shader weighs.
        if (showNow) { Graphics.Blit(dest, prevRT); mat.SetFloat(BlendId, 1f); }
        fetching = false;
    }

    void OnDestroy()
    {
        if (sr != null)
        {
            // Only restored when still ours, so a sprite or material set by something else is not
            // overwritten.
            if (originalSprite != null && sr.sprite == ownSprite) sr.sprite = originalSprite;
            if (originalMat != null && sr.sharedMaterial == mat) sr.sharedMaterial = originalMat;
        }
        if (prevRT != null) { prevRT.Release(); Destroy(prevRT); }
        if (nextRT != null) { nextRT.Release(); Destroy(nextRT); }
        if (mat != null) Destroy(mat);
        if (ownSprite != null) Destroy(ownSprite);
        if (spriteTex != null) Destroy(spriteTex);
    }
}
