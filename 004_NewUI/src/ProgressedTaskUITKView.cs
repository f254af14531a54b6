using System.Collections;
using UR.Game.Screens;
using UR.Game.Screens.ProgressedTask;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Bootstrap;

// Season-pass "progressed task" toast — same idea as ProgressedMissionsUITKView
// (top-bar toast). The view owns a UIDocument that the composition mounts.
public class ProgressedTaskUITKView : MonoBehaviour, IProgressedTaskUITKViewCompositionHost
{
	public static ProgressedTaskUITKView Instance;

	[Header("UI Toolkit")]
	[SerializeField] private UIDocument document;
	[SerializeField] private StyleSheet themeStyleSheet;

	private VisualElement root, toast;
	private bool built;
	private IVisualElementScheduledItem autoHide;
	private IVisualElementScheduledItem pendingHide;
	private DragHandleManipulator drag;
	private Label grip;

	private float animY;                // vertical slide offset of the toast (px), composed with the drag offset

	private ProgressedTaskPresenter presenter;
	private IProgressedTaskUITKViewComposition composition;

	public ProgressedTaskPresenter Presenter => presenter;
	public bool IsShowing => presenter != null && presenter.Showing;

	void IProgressedTaskUITKViewCompositionHost.MountToast() => MountToast();

	private void SetAnimY(float y)
	{
		animY = y;
		ApplyTranslate();
	}

	private void ApplyTranslate()
	{
		Vector2 d = drag != null ? drag.Offset : Vector2.zero;
		toast.style.translate = new StyleTranslate(new Translate(d.x, d.y + animY));
	}

	private void Awake()
	{
		Instance = this;
		presenter = new ProgressedTaskPresenter(new ProgressedTaskServices());
		presenter.Changed += OnPresenterChanged;
		composition = CreateComposition(UiPlatforms.Current());
	}

	private void OnDestroy() => presenter?.Dispose();

	private IProgressedTaskUITKViewComposition CreateComposition(UiPlatform p) =>
		UiCompositions.Create<IProgressedTaskUITKViewCompositionHost, IProgressedTaskUITKViewComposition>(p, this);

	private IEnumerator Start()
	{
		// Waits until the document has a root element before the composition mounts.
		while (document == null || document.rootVisualElement == null)
			yield return null;
		composition.Mount();
	}

	private void MountToast()
	{
		root = document.rootVisualElement;
		root.Clear();
		if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
		PlatformStyles.Add(root);
		root.AddToClassList("root");
		root.AddToClassList("topbar-root");
		root.AddToClassList("gp-root");
		root.pickingMode = PickingMode.Ignore;

		toast = UITK.E("home-toast ur-skin");
		toast.style.display = DisplayStyle.None;
		root.Add(toast);

		grip = DragHandleManipulator.CreateHandle("ht-grip");                                  // drag grip, first child so it sits above the toast content
		// position lands right after the toast lays out; the drag offset (0,0) then applies through ApplyTranslate
		drag = new DragHandleManipulator(toast, "task-toast", _ => ApplyTranslate());
		grip.AddManipulator(drag);

		root.RegisterCallback<GeometryChangedEvent>(_ =>
		{
			// Only the top is set: this toast always sits under the top bar, 54px bar height plus
			// safe-area inset plus 8px.
			UITK.GetSafeArea(root, out float safeTop, out float _);
			toast.style.top = 54f + safeTop + 8f;
		});

		built = true;
	}

	public void ShowProgressedTask(PassTask task)
	{
		if (!built || task == null) return;
		presenter.Show(task);
	}

	private void OnPresenterChanged(ProgressedTaskChange change)
	{
		if ((change & ProgressedTaskChange.Dismissing) != 0)
		{
			FadeOut();
			return;
		}

		// Stops the previous task's 5s timer and its pending fade-out hide so neither can dismiss or
		// hide the task being shown now.
		autoHide?.Pause();
		pendingHide?.Pause();

		// Orientation is read on each render; this toast has no per-frame re-placement.
		toast.EnableInClassList("land", Screen.width > Screen.height);
		toast.Clear();
		// Clear removed the grip, so it is put back as the first child.
		toast.Add(grip);                                           // drag grip, first child so it sits above the content

		var text = UITK.E();
		text.style.flexGrow = 1f;

		var titleRow = UITK.E("fa-title-row");
		titleRow.Add(UITK.ImgIcon("img-title-sm", UITK.CCPassSprite));
		titleRow.Add(UITK.L("ht-text", presenter.Title));
		text.Add(titleRow);

		if (!presenter.Done)
		{
			var prog = UITK.E("mprog-row");
			prog.Add(UITK.Bar(presenter.Progress));
			prog.Add(UITK.L("mprog", presenter.ProgressText));
			text.Add(prog);
		}
		else
			text.Add(UITK.L("mdsc", T._("Completed")));
		toast.Add(text);

		UITK.OnClick(text, presenter.Dismiss);

		toast.style.display = DisplayStyle.Flex;
		toast.style.opacity = 0f;
		SetAnimY(-12f);                                                 // slide down in
		// Runs a tick after display Flex so the opacity and slide transitions animate from the
		// hidden values.
		UITK.Once(toast, () =>
		{
			toast.style.opacity = 1f;
			SetAnimY(0f);
		}, 0);
		// auto-hide after 5s
		autoHide = UITK.Once(toast, presenter.Dismiss, 5000);
	}

	private void FadeOut()
	{
		autoHide?.Pause();
		toast.style.opacity = 0f;                                      // opacity=0, slide up 12px
		SetAnimY(-12f);
		// Display None waits for the 240ms fade; Dismissed then lets the presenter move to the
		// next task.
		pendingHide = UITK.Once(toast, () =>
		{
			toast.style.display = DisplayStyle.None;
			presenter.Dismissed();
		}, 240);
	}

	private sealed class ProgressedTaskServices : IProgressedTaskServices
	{
		public void ShowNextProgressedTask()
		{
			if (ClintCityPassMng.Instance != null) ClintCityPassMng.Instance.ShowNextProgressedTask();
		}
	}
}
