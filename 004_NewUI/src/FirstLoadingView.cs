using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens.FirstLoading;
using UR.Game.Screens;

public class FirstLoadingView : MonoBehaviour, IFirstLoadingViewCompositionHost, IInit {
   public static FirstLoadingView Instance;

   [SerializeField]
   private UIDocument document;
   // Theme stylesheet added to the screen's root.
   [SerializeField]
   private StyleSheet themeStyleSheet;

   // UI Toolkit element refs.
   private VisualElement root;
   private VisualElement barFill;     // .fl-bar-fill, width driven by fill 0..1
   private VisualElement barStripes;  // .fl-bar-stripes — moving diagonal marks
   private VisualElement bubble;      // .fl-bubble — the comic callout
   private Label statusLbl;           // .fl-status — the status line
   // The first-loading key art, loaded by the composition in Awake.
   // Optional: null → scrim only.
   private Sprite bgArt;

   // Set once the screen is mounted, so the per-frame eased fill never
   // touches elements that don't exist yet.
   private bool built;

   // The presenter decides all WHAT; the view only drives the device.
   private readonly FirstLoadingPresenter presenter = new FirstLoadingPresenter();

   private IFirstLoadingViewComposition composition;

   void IFirstLoadingViewCompositionHost.MountScreen() { MountScreen(); }

   public FirstLoadingPresenter Presenter { get { return presenter; } }

   /// <summary>
   /// Subscribing in the constructor catches presenter changes raised before the tree exists; each
   /// handler branch checks its element for null.
   /// </summary>
   public FirstLoadingView() { presenter.Changed += OnPresenterChanged; }

   public void Init() { Instance = this; }

   void Awake() {
      Instance = this;
      if (document == null) {
         document = GetComponent<UIDocument>();
      }
      composition = CreateComposition(NewUI.UiPlatforms.Current());
      bgArt = composition.LoadArt();
   }

   void OnDestroy() {
      presenter.Dispose();
   }

   private IFirstLoadingViewComposition CreateComposition(UiPlatform p) {
      return UiCompositions.Create<IFirstLoadingViewCompositionHost, IFirstLoadingViewComposition>(p, this);
   }

   /// <summary>
   /// The change value is a set of flags, so one call can reset the bar, update text and shake the
   /// bubble together.
   /// </summary>
   private void OnPresenterChanged(FirstLoadingChange c) {
      if ((c & FirstLoadingChange.Reset) != 0 && barFill != null) {
         barFill.style.width = Length.Percent(0f);
      }
      if ((c & FirstLoadingChange.Status) != 0 && statusLbl != null) {
         statusLbl.text = presenter.Status;
         // The bubble is hidden rather than removed when the status is empty, so it keeps its
         // layout slot.
         bubble.style.visibility = string.IsNullOrEmpty(presenter.Status) ? Visibility.Hidden : Visibility.Visible;
      }
      // Pop uses bubble without a null check, so BubbleShake must only be raised after MountScreen
      // has run.
      if ((c & FirstLoadingChange.Pop) != 0) {
         Pop();
      }
   }

   // Drives the loading bar's eased fill and the comic status callout. They
   // only run while the loading bar is actually on screen. Must live in
   // Update because hiding disables the whole GameObject, which would
   // otherwise stop a coroutine dead.
   private void Update() {
      // Flavour rotation runs before the built check, so status lines can rotate before the bar
      // exists.
      RotateFlavour();
      if (!built || barFill == null || !gameObject.activeInHierarchy) return;
      float f = presenter.Step(Time.realtimeSinceStartup, Time.unscaledDeltaTime);
      // Clamping to 0.1 s keeps a long hitch from jumping the stripes; a 0.5 s frame moves them
      // only 3 px.
      float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
      barFill.style.width = Length.Percent(f * 100f);
      if (barStripes != null) {
         // The modulo keeps the offset inside one 24 px tile, so it never grows without bound.
         stripeOffset = (stripeOffset + dt * StripeSpeed) % StripeTile;
         barStripes.style.backgroundPositionX =
            new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, stripeOffset));
      }
   }

   // ---------------------------------------------------------------------
   // Build — mount the visual tree into the panel root through the
   // composition. Called lazily by EnsureBuilt().
   private void Build() {
      // Skipping quietly here leaves built false, so the next EnsureBuilt call tries again.
      if (document == null || document.rootVisualElement == null) return;
      composition.Mount();
   }

   private void MountScreen() {
      root = document.rootVisualElement;
      // Clearing the root first stops a second build from stacking duplicate trees.
      root.Clear();
      // The Contains check stops repeated builds from adding the theme sheet twice.
      if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) {
         root.styleSheets.Add(themeStyleSheet);
      }
      UR.Bootstrap.PlatformStyles.Add(root);

      // ONE background slab: the key art with the scrim over it.
      var bg = NewUI.UITK.E("fl-root");

      if (bgArt != null) {
         var art = NewUI.UITK.E("fl-bgart");
         art.style.backgroundImage = new StyleBackground(bgArt);
         bg.Add(art);
      }
      var scrim = NewUI.UITK.E("fl-scrim");
      // A full-screen scrim would otherwise eat every stray tap.
      scrim.pickingMode = PickingMode.Ignore;
      // The vertical gradient runs from transparent to about 70% black, darkening the lower art
      // behind the text.
      scrim.style.backgroundImage = new StyleBackground(NewUI.UITK.GradientV("#00000000,#000000B3"));
      bg.Add(scrim);

      // ---- comic callout: .fl-bubble with the status text and a tail ----
      bubble = NewUI.UITK.E("fl-bubble ur-skin");
      statusLbl = new Label(presenter.Status);
      statusLbl.AddToClassList("fl-status");
      statusLbl.AddToClassList("komik");
      statusLbl.AddToClassList("bd-text");
      bubble.Add(statusLbl);
      var tail = NewUI.UITK.E("fl-bubble-tail");
      tail.pickingMode = PickingMode.Ignore;
      bubble.Add(tail);
      bubble.style.visibility = string.IsNullOrEmpty(presenter.Status) ? Visibility.Hidden : Visibility.Visible;
      bg.Add(bubble);

      // ---- loading bar: .fl-bar with a fill inside easing to the step's target ----
      var barBox = NewUI.UITK.E("fl-bar ur-skin");
      barFill = NewUI.UITK.E("fl-bar-fill");
      // Starting at the presenter's current fill keeps the bar from jumping back to zero on a
      // rebuild.
      barFill.style.width = Length.Percent(presenter.CurrentFill * 100f);
      // The marching stripes ride inside the eased fill.
      barStripes = NewUI.UITK.E("fl-bar-stripes");
      barStripes.pickingMode = PickingMode.Ignore;
      barStripes.style.backgroundImage = Background.FromTexture2D(StripeTexture());
      barStripes.style.backgroundRepeat = new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat);
      barStripes.style.backgroundSize = new BackgroundSize(new Length(StripeTile), new Length(StripeTile));
      barFill.Add(barStripes);
      barBox.Add(barFill);
      bg.Add(barBox);

      root.Add(bg);
      built = true;
      // Rendering is only set once every element exists, which is what gates the presenter's
      // output.
      presenter.Rendering = true;
   }

   // Waits until the document's root exists, then builds the visual tree
   // if it isn't mounted yet.
   private IEnumerator EnsureBuilt() {
      while (document == null || document.rootVisualElement == null) yield return null;
      NewUI.UITK.ApplyAppPanelContract(document);
      // A rebuild also happens if the document swapped its root or the root was emptied, not only
      // on first mount.
      if (!built || root == null || root != document.rootVisualElement || root.childCount == 0) {
         Build();
      }
   }

   // Arms the loading state on enable: the bar meter's clock is reset here
   // and the tree is built via EnsureBuilt.
   private void OnEnable() {
      // Reset the clock before building so the fill eases from this enable time.
      presenter.Enabled(Time.realtimeSinceStartup);
      StartCoroutine(EnsureBuilt());
   }

   // ---------------------------------------------------------------
   //  Entry points
   // ---------------------------------------------------------------
   public void Show() {
      // The presenter is updated before activation, so OnEnable and the first Update see the new
      // state.
      presenter.Show(Time.realtimeSinceStartup);
      gameObject.SetActive(true);
      // One page view per loading-screen appearance.
      Telemetry.ScreenView("first_loading");
   }

   public void Hide() {
      // Snap the bar full before closing.
      SetLoadingInfos(T._("Ready to become the number one in Clint City"), 1f);
      // The half-second delay lets the full bar show before the GameObject is disabled.
      LeanTween.delayedCall(0.5f, () => {
         gameObject.SetActive(false);
      });
   }

   public void SetLoadingInfos(string s, float f) {
      presenter.SetInfos(s, f);
   }

   public void SetLoadingText(string s) {
      presenter.SetText(s);
   }

   // Advance the bar by `step` and relabel atomically.
   public void IncrementLoading(string s, float step) {
      presenter.Increment(s, step);
   }

   // ---------------------------------------------------------------
   //  Comic status callout — presentational copy + the comic tick ease
   // ---------------------------------------------------------------

   // Picks the next translated flavour line.
   public static string Flavour {
      // Next takes the current time and a random source, so the choice depends on both.
      get => T._(FirstLoadingFlavour.Next(Time.realtimeSinceStartup, () => UnityEngine.Random.value));
   }

   // Time-gate the flavour rotation: once a picked line has held for ~2.2s, swap
   // to the next line. One-off consumer messages are left alone. Driven off
   // realtimeSinceStartup so it never stalls on a frozen Time.time.
   private void RotateFlavour() {
      if (!FirstLoadingFlavour.Started || string.IsNullOrEmpty(presenter.Status)) return;
      // A consumer's one-off message is being shown — leave it be.
      if (presenter.Status != T._(FirstLoadingFlavour.CurrentKey)) return;
      // A line shown at 10.0 s is swapped on the first frame at or after 12.2 s.
      if (Time.realtimeSinceStartup - FirstLoadingFlavour.ShownAt >= 2.2f) {
         presenter.SetStatus(Flavour);
      }
   }

   private void Pop() {
      // tilt-l/tilt-r — the bubble's lean.
      bubble.EnableInClassList("tilt-l", presenter.TiltLeft);
      bubble.EnableInClassList("tilt-r", !presenter.TiltLeft);
      bubble.AddToClassList("pop-start");
      // Briefly at pop-start, then drop it so the transition plays.
      bubble.schedule.Execute(() => bubble.RemoveFromClassList("pop-start")).StartingIn(30);
   }

   // ---------------------------------------------------------------
   // Marching stripes — a procedural 72px tile with a white diagonal strip.
   // ---------------------------------------------------------------
   // .fl-bar-stripes — 24 px tiles drifting 30 px per second.
   private const float StripeTile = 24f;
   private const float StripeSpeed = 30f;
   private float stripeOffset;
   private static Texture2D stripeTex;
   private static Texture2D StripeTexture() {
      if (stripeTex != null) return stripeTex;
      // The 72 px texture is drawn scaled into 24 px background tiles.
      var px = new Color32[72 * 72];
      for (int y = 0; y < 72; y++) {
         for (int x = 0; x < 72; x++) {
            // sd runs from -36 to 35 along each diagonal; the alpha is 1 wherever |sd+18| is at
            // most 18.5, else 0, giving an opaque diagonal band.
            float sd = Mathf.Repeat(x + y, 72f) - 36f;
            float a = Mathf.Clamp01(0.5f - Mathf.Abs(sd + 18f) + 18f);
            px[y * 72 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
         }
      }
      // The texture is built once and cached statically; DontSave keeps it out of saved scenes.
      stripeTex = new Texture2D(72, 72, TextureFormat.RGBA32, false) {
         wrapMode = TextureWrapMode.Repeat,
         hideFlags = HideFlags.DontSave,
      };
      stripeTex.SetPixels32(px);
      // Passing true for makeNoLongerReadable frees the CPU copy of the pixels after upload.
      stripeTex.Apply(false, true);
      return stripeTex;
   }
}
