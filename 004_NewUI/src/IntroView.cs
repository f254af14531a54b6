/*
 * Plays the startup intro for an IntroPresenter, which owns the timing. Through IntroHost,
 * TryMount builds a dedicated UIDocument, and the composition then calls MountCard to add the skip
 * surface and the logo block. A Mounted change starts a per-frame tick into the presenter, Frame
 * changes copy its opacity and scale onto the block, and Finished stops the tick and destroys the
 * document. A pointer press or Escape leads to presenter.Skip.
 */
using NewUI;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DG.Tweening;

using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Intro;
using UR;

public class IntroView : IIntroViewCompositionHost
{
	public static IntroView Instance = new IntroView();

	/// <summary>
	/// The GameObject built by TryMount; the local variable named host inside TryMount is the
	/// screen host document, which is a different object.
	/// </summary>
	GameObject host;
	void IIntroViewCompositionHost.MountCard() { MountCard(); }
	UIDocument doc;
	VisualElement root, block;
	IVisualElementScheduledItem tick;
	readonly IntroPresenter presenter;
	
	// Explicit per-platform composition.
	private IIntroViewComposition composition;
	private IIntroViewComposition CreateComposition(UiPlatform p) { return UiCompositions.Create<IIntroViewCompositionHost, IIntroViewComposition>(p, this); }
	
	public void ShowIntro(Action onIntroComplete)
	{
		presenter.ShowIntro(onIntroComplete);
	}
	
	/// <summary>
	/// Returns false without creating anything when no screen host document is found.
	/// </summary>
	bool TryMount()
	{
		var host = NewUI.UITK.FindScreenHostDocument();
		if (host == null) return false;
		this.host = new GameObject("IntroUITK");
		// Kept across scene loads; only the Finished change destroys it.
		UnityEngine.Object.DontDestroyOnLoad(this.host);
		doc = this.host.AddComponent<UIDocument>();
		doc.panelSettings = host.panelSettings;
		doc.sortingOrder = 2400;
		root = doc.rootVisualElement;
		root.Clear();
		// Copying the host's style sheets gives the intro's class names the same styling they have
		// on the host document.
		for (var i = 0; i < host.rootVisualElement.styleSheets.count; i++)
			root.styleSheets.Add(host.rootVisualElement.styleSheets[i]);
		if (composition == null) composition = CreateComposition(UiPlatforms.Current());
		composition.Mount();
		return true;
	}
	
	void MountCard()
	{
		root.AddToClassList("intro-root");
		// Full-screen skip surface UNDER the card (children draw after it).
		root.pickingMode = PickingMode.Position;
		// Presses on the card's children also bubble up to the root, so a press anywhere skips.
		root.RegisterCallback<PointerDownEvent>(_ => OnSkip(), TrickleDown.NoTrickleDown);
		block = NewUI.UITK.E("intro-type");
		// Logo from a resource texture; its fade/scale is written by the
		// presenter tick (see OnPresenterChanged).
		var logo = NewUI.UITK.E("intro-logo");
		logo.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>("UITK/SolviToLogo"));
		block.Add(logo);
		// Starts fully transparent until the first Frame change writes the presenter's opacity.
		block.style.opacity = 0;
		root.Add(block);
	}
	
	public IntroPresenter Presenter { get { return presenter; } }
	
	public IntroView()
	{
		presenter = new IntroPresenter(new IntroHost(this));
		presenter.Changed += OnPresenterChanged;
	}
	
	private sealed class IntroHost : IIntroHost
	{
		private readonly IntroView view;
		public IntroHost(IntroView view) { this.view = view; }
		public bool SkipIntro { get { return false; } }
		public void ScreenView() { Telemetry.ScreenView("intro_view"); }
		public bool TryMount() { return view.TryMount(); }
		public void After(float seconds, Action then) { LeanTween.delayedCall(seconds, then); }
		public void LogNoDocument() { Debug.LogWarning("IntroView: no ready UIDocument found, skipping intro"); }
		
		/// <summary>
		/// Uses real time, so the intro timing ignores Time.timeScale.
		/// </summary>
		public float Now { get { return Time.realtimeSinceStartup; } }
		
		public void RegisterSkipKey() { view.RegisterSkipKey(); }
		public void UnregisterSkipKey() { view.UnregisterSkipKey(); }
	}
	
	void OnPresenterChanged(IntroChange change)
	{
		if ((change & IntroChange.Mounted) != 0)
			tick = block.schedule.Execute(() => { if (block != null) presenter.Tick(); }).Every(0);
		if ((change & IntroChange.Frame) != 0 && block != null)
		{
			block.style.opacity = presenter.Opacity;
			block.style.scale = new StyleScale(new UnityEngine.UIElements.Scale(new Vector2(presenter.Scale, presenter.Scale)));
		}
		if ((change & IntroChange.Finished) != 0)
		{
			if (tick != null) tick.Pause();
			tick = null;
			if (host != null) UnityEngine.Object.Destroy(host);
			// Clearing the references lets a later mount start from a fresh document.
			host = null; doc = null; root = null; block = null;
		}
	}
	
	KeyboardActionClass skipAction;
	void RegisterSkipKey()
	{
		// Does nothing without a keyboard manager, and registers at most one skip action at a
		// time.
		if (KeyboardMng.Instance == null || skipAction != null) return;
		var ev = new UnityEngine.Events.UnityEvent(); ev.AddListener(OnSkip);
		skipAction = new KeyboardActionClass(200, KeyCode.Escape, ev, true);
		KeyboardMng.Instance.RegisterAction(skipAction);
	}
	void UnregisterSkipKey()
	{
		if (skipAction == null) return;
		if (KeyboardMng.Instance != null) KeyboardMng.Instance.UnregisterAction(skipAction);
		skipAction = null;
	}
	public void OnSkip()
	{
		presenter.Skip();
	}
}
