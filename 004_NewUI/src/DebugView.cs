/*
 * Shows FPS and memory counters above the screen host's UI Toolkit panel. The constructor links a
 * presenter to timing and memory services and subscribes Render to its Changed event. Update calls
 * presenter.Frame, and Render copies the presenter's texts into the labels. OnEnable builds a
 * UIDocument that shares the host's panel settings and stylesheets, then the platform composition,
 * given this view as host, mounts it.
 */
using UnityEngine;
using UR.Game.Screens;
using UR.Game.Screens.DebugOverlay;
using UnityEngine.UIElements;
using UnityEngine.Profiling;

public class DebugView : MonoBehaviour, IDebugViewCompositionHost {
   public static DebugView Instance;
   private UIDocument doc;
   private Label fpsLbl;
   private Label memLbl;
   private readonly DebugOverlayPresenter presenter;
   private IDebugViewComposition composition;

   void IDebugViewCompositionHost.MountCounters() { MountCounters(); }

   // ---------------------------------------------------------------------
   // Profiler memory helpers.
   // ---------------------------------------------------------------------
   private static string ProfilerMemoryText() {
      // Dividing by 0x100000 (1,048,576) gives whole megabytes, truncated, so 52,428,800 bytes
      // prints as 50 and anything under one megabyte prints as 0.
      long used = Profiler.GetTotalAllocatedMemoryLong() / 0x100000L;
      long avail = Profiler.GetTotalReservedMemoryLong() / 0x100000L;
      return "Memory : " + used + "/" + avail + " mb";
   }

   private static string MemoryText() { return ProfilerMemoryText(); }

   public DebugOverlayPresenter Presenter => presenter;

   public DebugView() {
      Instance = this;
      presenter = new DebugOverlayPresenter(new DebugServices());
      presenter.Changed += Render;
   }

   private sealed class DebugServices : IDebugOverlayServices {
      public float Now => Time.time;
      public string MemoryText() { return DebugView.MemoryText(); }
   }

   private IDebugViewComposition CreateComposition(UiPlatform p) {
      return UiCompositions.Create<IDebugViewCompositionHost, IDebugViewComposition>(p, this);
   }

   private void OnEnable() {
      // A document that is already set up is kept on later enables; if no host document is found,
      // doc stays null and the next enable tries again.
      if (doc != null) return;
      var host = NewUI.UITK.FindScreenHostDocument(null);
      if (host == null) return;
      var go = gameObject;
      doc = go.GetComponent<UIDocument>();
      if (doc == null) doc = go.AddComponent<UIDocument>();
      doc.panelSettings = host.panelSettings;
      doc.sortingOrder = 3000f;
      var root = doc.rootVisualElement;
      root.Clear();
      for (int i = 0; i < host.rootVisualElement.styleSheets.count; i++)
         root.styleSheets.Add(host.rootVisualElement.styleSheets[i]);
      // Pass clicks through to the game.
      root.pickingMode = PickingMode.Ignore;
      // The composition is created only once, so it persists across disable and enable cycles.
      if (composition == null) {
         composition = CreateComposition(NewUI.UiPlatforms.Current());
      }
      composition.Mount();
   }

   /// <summary>
   /// This needs doc, so it only works after OnEnable has set up the document.
   /// </summary>
   private void MountCounters() {
      var root = doc.rootVisualElement;
      var fps = NewUI.UITK.E("debug-fps");
      fps.pickingMode = PickingMode.Ignore;
      fpsLbl = NewUI.UITK.L("debug-fps-lbl", "");
      memLbl = NewUI.UITK.L("debug-fps-lbl", "");
      fps.Add(fpsLbl);
      fps.Add(memLbl);
      root.Add(fps);
   }


   protected void Update() {
      presenter.Frame();
   }

   private void Render() {
      // Update drives the presenter even before MountCounters has created the labels, so Render
      // must handle Changed events that arrive early.
      if (fpsLbl != null) fpsLbl.text = presenter.FpsText;
      if (memLbl != null) memLbl.text = presenter.MemText;
   }
}
