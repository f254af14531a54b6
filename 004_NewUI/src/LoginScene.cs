/*
 * Builds and drives the UI Toolkit login screen and passes its taps on to ServerMng. PreInitialize
 * waits for the UIDocument root, builds the tree once, then hands off pending deep-link logins.
 * The logo either plays a 36-frame flipbook or, without that sheet, cycles logo textures through a
 * shader into a render texture. Swap and decor timers share glitchBusy, so only one glitch
 * animation runs at a time. hasOpenLoginURL is set when browser login starts and cleared by
 * cancel, completion, blocking or settling, and OnApplicationFocus uses it to force-settle or poll
 * once the app regains focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Linq;

// UITK login screen: background, logo, LOG IN / Play as guest, and the
// web-login spinner

public class LoginScene : View
{
    /// <summary>
    /// Set in PreInitialize; LoginSceneBridge reads it to reach this screen.
    /// </summary>
    public static LoginScene Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root;
    VisualElement logoEl;
    VisualElement loaderEl;
    bool built;
    bool hasOpenLoginURL = false;

    // ---- build ----

    float spinnerAngle = 0f;

    // Logo animation: a 6x6 sprite sheet (36 frames, reading order) played once
    // as a flipbook over a ScaleToFit Image, freezing on the last frame. Without
    // the sheet, the logo variants cycle with a glitch transition.
    Image logoImg;
    /// <summary>
    /// Distinct textures from which swaps pick, with LoginLogo's texture first; index 0 is shown
    /// first.
    /// </summary>
    Texture[] logoPool;   // Resources/UITK logo variants
    /// <summary>
    /// Index into logoPool of the texture at rest; changed only by setup and by a completed swap.
    /// </summary>
    int logoIdx = 0;
    /// <summary>
    /// Square target the shader draws into; the Image shows it in place of a plain texture.
    /// </summary>
    RenderTexture logoRT;
    Material logoMat;
    const int LOGO_RT_SIZE = 512;
    const int GLITCH_MS = 460;
    const int IDLE_GLITCH_MS = 220;   // the same glitch motif, tiny, on the hold
    const int GLITCH_MIN_MS = 3000;   // pin until a pick settles
    const int GLITCH_MAX_MS = 7000;
    const int DECOR_EDGE_MS = 800;    // min clearance from the swap
    const int DECOR_SPACING_MS = 700; // min gap between decors (no merge)
    const float BURST_CHANCE = 0.18f; // chance of an extra spaced decor
    const int BURST_MIN_MS = 130;
    const int BURST_MAX_MS = 420;
    bool glitchBusy = false;          // transitions never overlap
    /// <summary>
    /// Latest pending swap; replaced on each schedule or retry so OnDestroy pauses the live one.
    /// </summary>
    IVisualElementScheduledItem swapTimer;
    const int LOGO_INTRO_COLS = 6;
    const int LOGO_INTRO_ROWS = 6;
    const int LOGO_INTRO_FRAME_MS = 84;
    const int GLITCH_RETRY_MS = 160;

    Label loaderLbl;
    VisualElement loaderCancel;

    void Awake()
    {
        // Falls back to a UIDocument on the same GameObject when none is assigned.
        if (document == null) document = GetComponent<UIDocument>();
    }

    void Build()
    {
        // Returns silently while the document or its root is missing, leaving built false.
        if (document == null || document.rootVisualElement == null) return;
        NewUI.UITK.ApplyDesktopUIScale(document);
        root = document.rootVisualElement;
        // Clear drops anything already in the root, so Build replaces rather than appends.
        root.Clear();
        // The Contains check keeps the theme from being added twice.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("login-root");
        NewUI.UITK.SetGradient(root, "#0B0C10,#171A21");

        // Prefers the wide background art and falls back to the standard one; with neither, only
        // the gradient shows.
        Sprite bgSprite = Resources.Load<Sprite>("UITK/WelcomeScreenWide") ?? Resources.Load<Sprite>("UITK/WelcomeScreen");
        if (bgSprite != null)
        {
            VisualElement bgArt = NewUI.UITK.E("fl-bgart");
            // Ignore lets clicks pass through the art to the controls above it.
            bgArt.pickingMode = PickingMode.Ignore;
            bgArt.style.backgroundImage = new StyleBackground(bgSprite);
            root.Add(bgArt);
        }

        VisualElement col = NewUI.UITK.E("login-col");

        Image logoImage = new Image { scaleMode = ScaleMode.ScaleToFit };
        logoImage.AddToClassList("login-logo");
        logoImage.AddToClassList("login-logo--wide");
        logoImg = logoImage;
        logoEl = logoImage;
        col.Add(logoEl);
        // The glitch cycle is set up only when SetupLogoIntro returns false, so a loaded flipbook
        // sheet takes precedence.
        if (!SetupLogoIntro()) SetupLogoGlitch();

        Label login = NewUI.UITK.Btn("gbtn room-play login-btn login-cta", T._("Log in").ToUpperInvariant(), OnWebLogin);
        NewUI.UITK.ApplyGoldRelief(login);
        NewUI.CtaSweep.Register(login);
        col.Add(login);
        Label guest = NewUI.UITK.Btn("login-btn login-alt komik ur-skin", T._("Play as guest").ToUpperInvariant(), OnNewPlayer);
        NewUI.UrSkin.Attach(guest);
        col.Add(guest);

        root.Add(col);

        loaderEl = NewUI.UITK.E("login-loader");
        VisualElement spinner = NewUI.UITK.E("login-spinner");
        loaderEl.Add(spinner);
        // Every 33 ms the spinner turns 12 degrees, so 30 ticks (about one second) make a full
        // turn; the modulo keeps the angle within 0 to 360.
        spinner.schedule.Execute(() =>
        {
            spinnerAngle = (spinnerAngle + 12f) % 360f;
            spinner.style.rotate = new StyleRotate(new Rotate(spinnerAngle));
        }).Every(33);
        loaderLbl = NewUI.UITK.L("login-loader-lbl", T._("Waiting for the browser…"));
        loaderEl.Add(loaderLbl);
        loaderCancel = NewUI.UITK.Btn("btn sm login-loader-cancel", T._("Cancel"), OnCancelWebLogin);
        loaderEl.Add(loaderCancel);
        // Hidden until SetLoader shows it.
        loaderEl.style.display = DisplayStyle.None;
        root.Add(loaderEl);

        // Set last, so an early return above leaves the screen marked unbuilt.
        built = true;
    }

    /// <summary>
    /// Slices the sheet into 36 sprites and returns true as soon as they exist, even though
    /// playback starts later behind a gate.
    /// </summary>
    bool SetupLogoIntro()
    {
        Texture2D intro = Resources.Load<Texture2D>("UITK/LogoIntro");
        if (intro == null || logoImg == null) return false;
        float fw = intro.width / 6f;
        float fh = intro.height / 6f;
        List<Sprite> frames = new List<Sprite>(36);
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 6; col++)
                frames.Add(Sprite.Create(intro, new Rect(col * fw, (5 - row) * fh, fw, fh), new Vector2(0.5f, 0.5f)));
        int i = 0;
        logoImg.sprite = frames[0];
        IVisualElementScheduledItem play = null;
        IVisualElementScheduledItem wait = null;
        // Polls every 50 ms and holds back while the first loading view is active or a dimensional
        // transition is running; wait and play are read only inside callbacks, which run after
        // Execute has returned and the variables are assigned.
        wait = logoImg.schedule.Execute(() =>
        {
            if ((FirstLoadingView.Instance != null && FirstLoadingView.Instance.gameObject.activeInHierarchy)
                || (NewUI.DimensionalTransitionManager.Instance != null && NewUI.DimensionalTransitionManager.Instance.IsRunning)) return;
            wait.Pause();
            // Starts 250 ms after the gate opens and advances one frame every 84 ms; when i
            // reaches frames.Count the item pauses, leaving the last frame (index 35) on screen.
            play = logoImg.schedule.Execute(() =>
            {
                if (++i >= frames.Count)
                {
                    play.Pause();
                    return;
                }
                logoImg.sprite = frames[i];
            }).Every(84).StartingIn(250);
        }).Every(50);
        return true;
    }

    void SetupLogoGlitch()
    {
        // LoginLogo's texture goes first, then each LoginLogos texture not already present, so
        // sprites sharing one texture count once.
        List<Texture> pool = new List<Texture>();
        Sprite first = Resources.Load<Sprite>("UITK/LoginLogo");
        if (first != null) pool.Add(first.texture);
        foreach (Sprite s in Resources.LoadAll<Sprite>("UITK/LoginLogos"))
            if (s != null && s.texture != null && !pool.Contains(s.texture)) pool.Add(s.texture);
        logoPool = pool.ToArray();
        logoIdx = 0;
        // With no logos the Image stays empty and no timers are set.
        if (logoPool.Length == 0) return;

        Shader sh = Resources.Load<Shader>("Shaders/LoginLogoGlitch");
        if (sh != null)
        {
            // logoRT is released in OnDestroy.
            logoMat = new Material(sh) { hideFlags = HideFlags.DontSave };
            logoRT = new RenderTexture(LOGO_RT_SIZE, LOGO_RT_SIZE, 0, RenderTextureFormat.ARGB32) { name = "LoginLogoRT" };
            logoRT.Create();
            logoImg.image = logoRT;
            // Draws the first logo with no blend and no glitch, so the render texture is not blank
            // before the first swap.
            RenderLogo(logoPool[0], logoPool[0], 0f, 0f, 0f);
        }
        else
        {
            // Without the shader the first logo shows as a static texture and no swap is ever
            // scheduled.
            logoImg.image = logoPool[0];
            return; // no shader to glitch with
        }
        ScheduleNextSwap();
    }

    // UV rect of `t` inside the logo Image that preserves its aspect ratio (like ScaleToFit, x,y,w,h)
    static Vector4 FitRect(Texture t)
    {
        // A null or zero-sized texture gets (1, 1, 0, 0), the full rect.
        if (t == null || t.width <= 0 || t.height <= 0) return new Vector4(1f, 1f, 0f, 0f);
        float w = 1f, h = 1f;
        // The components are (width, height, x offset, y offset) as fractions of the square
        // target; a 1024x512 logo gives (1, 0.5, 0, 0.25), centred vertically.
        if (t.width >= t.height) h = t.height / (float)t.width;
        else w = t.width / (float)t.height;
        return new Vector4(w, h, (1f - w) * 0.5f, (1f - h) * 0.5f);
    }

    // Draw `from` into the logo render texture, blending toward `to` by
    // `progress` with a glitch of strength `glitch`
    void RenderLogo(Texture from, Texture to, float progress, float glitch, float seed)
    {
        // Does nothing until SetupLogoGlitch has created both the material and the render texture.
        if (logoMat == null || logoRT == null || from == null || to == null) return;
        logoMat.SetTexture("_NextTex", to);
        logoMat.SetVector("_RectA", FitRect(from));
        logoMat.SetVector("_RectB", FitRect(to));
        logoMat.SetFloat("_Progress", progress);
        logoMat.SetFloat("_Glitch", glitch);
        logoMat.SetFloat("_Seed", seed);
        RenderTexture prev = RenderTexture.active;
        // Graphics.Blit binds from as the material's main texture and changes the active target,
        // so the previous active target is put back afterwards.
        Graphics.Blit(from, logoRT, logoMat);
        RenderTexture.active = prev;
    }

    void ScheduleNextSwap()
    {
        // A swap needs two textures, since RunSwap loops until it draws an index different from
        // the current one.
        if (logoImg == null || logoPool == null || logoPool.Length < 2) return;
        // One swap only after a good pause (3-7s); the decors in between are re-rolled at each schedule
        int gap = UnityEngine.Random.Range(GLITCH_MIN_MS, GLITCH_MAX_MS + 1);
        // Integer Random.Range excludes the upper bound, hence the + 1: the gap is 3000 to 7000 ms
        // inclusive.
        swapTimer = NewUI.UITK.Once(logoImg, RunSwap, gap);
        // Decors are placed inside this same gap, so each hold gets a fresh set.
        ScheduleDecorsWithin(gap);
    }

    /// <summary>
    /// Pending decor timers for the current hold, emptied by CancelDecors.
    /// </summary>
    readonly List<IVisualElementScheduledItem> decorTimers = new List<IVisualElementScheduledItem>();

    // Randomize per hold: usually one flicker, 22% none, 22% two, spaced apart and clear of the swap
    void ScheduleDecorsWithin(int gap)
    {
        // Drops decors still pending from a previous hold before rolling new ones.
        CancelDecors();
        if (logoImg == null) return;
        float r = UnityEngine.Random.value;
        int n = r < 0.22f ? 0 : r < 0.78f ? 1 : 2;
        // Decors keep at least 800 ms from both ends of the hold: with gap 5000, hi is 4200, the
        // first lands in [800, 4200), and one at 2000 pushes the next to at least 2700.
        int hi = gap - DECOR_EDGE_MS;
        int prev = 0;
        for (int i = 0; i < n; i++)
        {
            int lo = Mathf.Max(DECOR_EDGE_MS, prev + DECOR_SPACING_MS);
            if (lo >= hi) break;                              // no room -> fewer decors
            prev = UnityEngine.Random.Range(lo, hi);
            decorTimers.Add(NewUI.UITK.Once(logoImg, RunDecor, prev));
            if (UnityEngine.Random.value < BURST_CHANCE)      // the occasional extra one, still spaced
            {
                // An extra lands 130 to 420 ms after the decor it follows and is kept only if it
                // falls before hi; it then becomes prev, so the next regular decor is spaced from
                // it.
                int extra = prev + UnityEngine.Random.Range(BURST_MIN_MS, BURST_MAX_MS + 1);
                if (extra < hi) { decorTimers.Add(NewUI.UITK.Once(logoImg, RunDecor, extra)); prev = extra; }
            }
        }
    }

    void CancelDecors()
    {
        // Pausing stops a pending one-shot from firing; the list is then emptied.
        for (int i = 0; i < decorTimers.Count; i++) decorTimers[i]?.Pause();
        decorTimers.Clear();
    }

    void RunSwap()
    {
        // The logoRT check makes a swap that fires after OnDestroy has released the texture do
        // nothing.
        if (logoImg == null || logoPool == null || logoPool.Length < 2 || logoRT == null) return;
        if (glitchBusy) { swapTimer = NewUI.UITK.Once(logoImg, RunSwap, 160); return; } // never overlap a decor
        // Claimed before the animation starts, so a decor firing mid-swap returns early.
        glitchBusy = true;
        // Redraws until the index differs from logoIdx; with two logos this always picks the other
        // one.
        int next = logoIdx;
        while (next == logoIdx) next = UnityEngine.Random.Range(0, logoPool.Length);
        Texture from = logoPool[logoIdx], to = logoPool[next];
        // One seed per transition keeps the glitch pattern consistent across its frames.
        float seed = UnityEngine.Random.value * 100f;

        // Over 460 ms t runs from 0 to 1; progress blends from from to to, while the glitch
        // strength sin(pi t) is 0 at both ends and peaks at 1 halfway.
        logoImg.experimental.animation.Start(0f, 1f, GLITCH_MS, (ve, t) =>
        {
            RenderLogo(from, to, t, Mathf.Sin(t * Mathf.PI), seed); // bleed `to` in as it settles
        }).OnCompleted(() =>
        {
            // settle on `to`
            logoIdx = next;
            // After a clean redraw of to, the next swap is scheduled only once this one finishes,
            // so holds chain one after another.
            RenderLogo(to, to, 0f, 0f, seed);
            glitchBusy = false;
            ScheduleNextSwap();
        });
    }

    void RunDecor()
    {
        if (logoImg == null || logoPool == null || logoPool.Length == 0 || logoRT == null) return;
        if (glitchBusy) return; // never overlap a swap or another decor (avoids a sporadic double flicker)
        glitchBusy = true;
        // Glitches the resting logo with progress 0, so nothing blends toward another texture;
        // unlike a swap, it schedules nothing afterwards.
        Texture cur = logoPool[logoIdx];
        float seed = UnityEngine.Random.value * 100f;
        // Same tear motif as the swap, just small and brief on the resting image (no real frame change)
        logoImg.experimental.animation.Start(0f, 1f, IDLE_GLITCH_MS, (ve, t) =>
        {
            RenderLogo(cur, cur, 0f, Mathf.Sin(t * Mathf.PI), seed);
        }).OnCompleted(() =>
        {
            RenderLogo(cur, cur, 0f, 0f, seed);
            glitchBusy = false;
        });
    }

    void OnDestroy()
    {
        // Pending swap and decor timers are stopped before the render texture and material are
        // freed.
        swapTimer?.Pause(); swapTimer = null;
        CancelDecors();
        if (logoRT != null) { logoRT.Release(); UnityEngine.Object.Destroy(logoRT); logoRT = null; }
        if (logoMat != null) { UnityEngine.Object.Destroy(logoMat); logoMat = null; }
    }

    /// <summary>
    /// Guest mode shows the account-creation text and hides Cancel, while browser mode shows the
    /// waiting text with Cancel; hiding leaves the text unchanged.
    /// </summary>
    void SetLoader(bool show, bool guest = false)
    {
        if (loaderEl != null) loaderEl.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show)
        {
            if (loaderLbl != null) loaderLbl.text = guest ? T._("Creating your account…") : T._("Waiting for the browser…");
            if (loaderCancel != null) loaderCancel.style.display = guest ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }

    protected override IEnumerator PreInitialize()
    {
        // Set first, so the bridge reports Live while the screen is still being prepared.
        Instance = this;
        while (document == null || document.rootVisualElement == null) yield return null;
        // rootVisualElement can be null for the first frames, so the loop above yields until it
        // exists; the built flag keeps a re-enable from rebuilding.
        if (!built) Build();
        HideLoader();
        // Replaces any earlier failure handler, so a failed login hides this screen's spinner.
        ServerMng.Instance.OnLoginFailed = delegate { SetLoader(false); };
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "LoginView");
        Telemetry.ScreenView("login_choice");
        yield return base.PreInitialize();
        // Pending deep-link logins and the login window are resumed only after the base hook, once
        // the UI is built and the loader hidden.
        DeepLinkMng.DeliverPendingLogin();
        ServerMng.Instance.ResumePendingLoginWindow();
    }

    protected override IEnumerator PlayOnEnableAnimations()
    {
        // Runs only when menu animations are enabled (see View), so this reset depends on that
        // setting.
        hasOpenLoginURL = false;
        yield break;
    }

    protected void OnApplicationFocus(bool focus)
    {
        // Acts only when focus returns while a browser login is marked open.
        if (!focus || !hasOpenLoginURL) return;

        if (LoginWebAuth.IsRunning)
        {
            // If web auth is still running it gets 3 s to finish; ForceSettle runs only if both
            // conditions still hold then.
            LeanTween.delayedCall(3f, () =>
            {
                if (!hasOpenLoginURL || !LoginWebAuth.IsRunning) return;
                LoginWebAuth.ForceSettle();
            });
            return;
        }

        // Otherwise, after 0.1 s the flag is checked again before ServerMng is asked to poll the
        // web login.
        LeanTween.delayedCall(0.1f, () =>
        {
            if (!hasOpenLoginURL || LoginWebAuth.IsRunning) return;
            ServerMng.Instance.PollWebLogin(45, null);
        });
    }

    /// <summary>
    /// Clearing the flag makes the focus handler ignore later focus returns.
    /// </summary>
    public void MarkWebLoginSettled()
    {
        hasOpenLoginURL = false;
    }

    /// <summary>
    /// Lets a login window opened outside OnWebLogin still be handled when focus returns.
    /// </summary>
    public void MarkWebLoginOpened()
    {
        hasOpenLoginURL = true;
    }

    // ---- taps ----

    public void OnNewPlayer()
    {
        Telemetry.Tap("new_player");
        SetLoader(true, guest: true);
        // The loader is hidden when Register invokes this callback.
        ServerMng.Instance.Register(delegate { SetLoader(false); });
    }

    public void ShowLoader() { SetLoader(true); }

    public void HideLoader() { SetLoader(false); }

    public void OnWebLogin()
    {
        // Set before BeginWebLogin so a focus return during the browser step is handled.
        hasOpenLoginURL = true;
        Telemetry.Tap("web_login");
        ServerMng.Instance.BeginWebLogin();
    }

    public void OnCancelWebLogin()
    {
        // Cleared first, so a focus event during cancellation does nothing.
        hasOpenLoginURL = false;
        Telemetry.Tap("web_login_cancel");
        ServerMng.Instance.CancelWebLogin();
        HideLoader();
    }

    public void ShowBlocked(string reason, long until, string appealURL)
    {
        HideLoader();
        hasOpenLoginURL = false;
        Telemetry.ScreenView("login_blocked", reason);
        string msg = string.IsNullOrEmpty(reason) ? T._("Your account is blocked.") : reason;
        // With an empty reason and until 0 the text is just the default line; a positive until
        // appends a blank line and the local date in the current culture.
        if (until > 0) msg += "\n\n" + T._("Until: {0}", AcuteUtils.GetDateTimeFromTimestamp(until).ToString(CultureInfo.CurrentCulture));
        // With an appeal URL the popup gets Appeal and Close buttons, and Appeal opens that URL.
        if (!string.IsNullOrEmpty(appealURL))
            GenericPopupView.Instance.Show(T._("Account blocked"), msg, () => LinkURL.OpenURL(appealURL, false), null, T._("Appeal"), T._("Close"), false);
        else
            GenericPopupView.Instance.Show(T._("Account blocked"), msg, false);
    }

    public void OnPrivacyPolicy()
    {
        LinkURL.OpenURL("https://www.cardgame.example/privacy_policy.php", false);
    }

    public void OnLoginCompletedViaSafari(Dictionary<string, string> deepLinkParams = null)
    {
        SFSafariView.Dismiss();
        hasOpenLoginURL = false;
        Telemetry.ScreenView("web_login_return", "safari");
        CompleteWebLogin(deepLinkParams);
    }

    public void OnLoginCompletedViaAndroid(Dictionary<string, string> deepLinkParams = null)
    {
        hasOpenLoginURL = false;
        SecureWebMng.Instance.CloseBrowser();
        Telemetry.ScreenView("web_login_return", "android");
        CompleteWebLogin(deepLinkParams);
    }

    void CompleteWebLogin(Dictionary<string, string> deepLinkParams)
    {
        string code = null, state = null;
        // Null params leave both code and state null, which leads to CheckWebLogin.
        deepLinkParams?.TryGetValue("code", out code);
        deepLinkParams?.TryGetValue("state", out state);
        // A code is passed on together with state, which may still be null; without a code the
        // server is asked for the login status instead.
        if (!string.IsNullOrEmpty(code)) ServerMng.Instance.ReceiveCodeFromDeepLink(code, state);
        else ServerMng.Instance.CheckWebLogin();
    }
}
