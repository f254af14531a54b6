/*
 * Drives the Clint City Pass screen as the view half of a presenter pair. A lazily built
 * ClintCityPassPresenter holds the state, and this MonoBehaviour forwards calls to it. It rebuilds
 * the task list and the three category tabs whenever the presenter raises a category change, and
 * Show hands off to ClintCityPassUITKView when that view exists. Static helpers build lock
 * messages and gate features. The nested PassData and PassHost adapters reach ClintCityPassMng,
 * PlayerMng and HomeScene, and expect those singletons to exist when they are called.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UR.Game.Screens.ClintCityPass;

public class ClintCityPassView : MonoBehaviour
{
	/// <summary>
	/// Set by the constructor, so the most recently constructed view wins; while it is null,
	/// RequireUnlocked treats every feature as unlocked.
	/// </summary>
	public static ClintCityPassView Instance;

	/// <summary>
	/// Parent of the instantiated task rows; ClearTasks destroys every child, so anything else
	/// placed under it is removed too.
	/// </summary>
	[SerializeField] private Transform tasksLayout;
	[SerializeField] private GameObject passTaskInListPrefab;

	[SerializeField] private ScrollingTextInPassBg scrollingTextBg;

	/// <summary>
	/// Each border is switched on for the tabs that are not selected, so the selected tab is the
	/// one without a border (see RenderTasks).
	/// </summary>
	[Header("Buttons Borders")]
	[SerializeField] private GameObject visaBorder;
	[SerializeField] private GameObject citizenBorder;
	[SerializeField] private GameObject endgameBorder;

	/// <summary>
	/// Labels read "Name (a/b)", where a and b are the presenter counts with finished set to true
	/// and then to false; for example, counts of 3 and 5 give "Visa (3/5)".
	/// </summary>
	[Header("Buttons texts")]
	[SerializeField] private TextMeshProUGUI visaBtnText;
	[SerializeField] private TextMeshProUGUI citizenBtnText;
	[SerializeField] private TextMeshProUGUI endgameBtnText;

	// ─── MVP presenter ──────────────────────────────────────────────────────
	// Transition state and the lazy check/show-call loop live in
	// ClintCityPassPresenter; the catalogue, completion maps and pass server
	// I/O go through the IClintCityPassData seam.
	private ClintCityPassPresenter presenter;
	/// <summary>
	/// Built on first access with the data and host adapters and the Caps of the current platform's
	/// composition. Changed is subscribed only here, so RenderTasks, which runs only from that
	/// handler, can read the field directly.
	/// </summary>
	private ClintCityPassPresenter Presenter
	{
		get
		{
			if (presenter == null)
			{
				presenter = new ClintCityPassPresenter(new PassData(), new PassHost(), CreateComposition(NewUI.UiPlatforms.Current()).Caps);
				presenter.Changed += OnPresenterChanged;
			}
			return presenter;
		}
	}

	private IClintCityPassViewComposition CreateComposition(UR.Game.Screens.UiPlatform p) { return UR.Game.Screens.UiCompositions.Create<IClintCityPassViewComposition>(p); }

	// The category tasks are re-rendered when the presenter changes the shown category.
	private void OnPresenterChanged(ClintCityPassChange c) { if ((c & ClintCityPassChange.Category) != 0) RenderTasks(presenter.ShownCategory); }

	public PassTask.CATEGORY PassTaskCategoryForTransition
	{
		get { return Presenter.CategoryForTransition; }
		set { Presenter.CategoryForTransition = value; }
	}

	public PassTask CurrentPassTask { get { return Presenter.CurrentTask; } }

	public bool ShouldShowNotification
	{
		get { return Presenter.ShouldShowNotification; }
		set { Presenter.ShouldShowNotification = value; }
	}

	public ClintCityPassView()
	{
		Instance = this;
	}

	public void PreloadPass(Action onPreloadDone, Action onFailed = null) { Presenter.Preload(onPreloadDone, onFailed); }

	public void Show()
	{
		// When the UITK pass view exists it takes over entirely: this GameObject stays inactive
		// and the presenter is not opened.
		if (ClintCityPassUITKView.Instance != null) { ClintCityPassUITKView.Instance.Show(); return; }
		gameObject.SetActive(true);
		scrollingTextBg.Show (PassHost.PlayerName, "ID : " + PassHost.PlayerId);
		// The task list is not built here; it appears only when the presenter reports a category
		// change.
		Presenter.Open();
	}

	public bool HasStandbyCall { get { return Presenter.HasStandbyCall; } set { Presenter.HasStandbyCall = value; } }

	public void CheckAndShowCall() { Presenter.CheckAndShowCall(); }

	public void ShowVisaTasks() { ShowTasks(PassTask.CATEGORY.VISA); }
	public void ShowCitizenTasks() { ShowTasks(PassTask.CATEGORY.CITIZEN); }
	public void ShowEndgameTasks() { ShowTasks(PassTask.CATEGORY.ENDGAME); }
	/// <summary>
	/// Rendering does not happen here; it follows from the presenter's Changed event carrying the
	/// Category flag.
	/// </summary>
	public void ShowTasks(PassTask.CATEGORY category) { Presenter.ShowTasks(category); }

	/// <summary>
	/// Rebuilds the whole screen for one category. It clears the old rows, sets the tab borders and
	/// labels from the presenter counts, and then adds one row per task in that category, each
	/// marked with whether the presenter considers it active.
	/// </summary>
	private void RenderTasks(PassTask.CATEGORY category)
	{
		ClearTasks();

		visaBorder.SetActive (category != PassTask.CATEGORY.VISA);
		citizenBorder.SetActive (category != PassTask.CATEGORY.CITIZEN);
		endgameBorder.SetActive (category != PassTask.CATEGORY.ENDGAME);

		visaBtnText.text = T._ ("Visa") + " (" + presenter.CountForCategory(PassTask.CATEGORY.VISA, true).ToString() + "/" + presenter.CountForCategory(PassTask.CATEGORY.VISA, false).ToString() + ")";
		visaBtnText.color = (category == PassTask.CATEGORY.VISA) ? Color.white : new Color(0.25f, 0.25f, 0.25f);

		citizenBtnText.text = T._ ("Citizen") + " (" + presenter.CountForCategory(PassTask.CATEGORY.CITIZEN, true).ToString() + "/" + presenter.CountForCategory(PassTask.CATEGORY.CITIZEN, false).ToString() + ")";
		citizenBtnText.color = (category == PassTask.CATEGORY.CITIZEN) ? Color.white : new Color(0.25f, 0.25f, 0.25f);

		endgameBtnText.text = T._ ("Endgame") + " (" + presenter.CountForCategory(PassTask.CATEGORY.ENDGAME, true).ToString() + "/" + presenter.CountForCategory(PassTask.CATEGORY.ENDGAME, false).ToString() + ")";
		endgameBtnText.color = (category == PassTask.CATEGORY.ENDGAME) ? Color.white : new Color(0.25f, 0.25f, 0.25f);

		foreach (var t in presenter.TasksOf(category))
		{
			// worldPositionStays is false, so each row takes its placement from tasksLayout
			// instead of keeping its prefab world position.
			var tmp = Instantiate(passTaskInListPrefab, tasksLayout, false);
			tmp.GetComponent<PassTaskInListPrefab>().SetPassTask(t, presenter.IsTaskActive(t));
		}
	}

	/// <summary>
	/// Unity's Destroy takes effect at the end of the frame, so the old rows are still children of
	/// tasksLayout for the rest of this frame.
	/// </summary>
	public void ClearTasks()
	{
		foreach (Transform tmp in tasksLayout)
		{
			Destroy(tmp.gameObject);
		}
	}

	public void Hide()
	{
		gameObject.SetActive(false);
		Presenter.Hide();
	}

	/// <summary>
	/// Feature values above 1000 get the visa message. Smaller values are looked up as a task id
	/// and return that task's title, with a generic message when the manager, the task or its title
	/// is missing. For example, 1001 gives the visa message, and 4 gives task 4's title if it has
	/// one.
	/// </summary>
	public static string LockReason(PassFeature feature)
	{
		if ((int) feature > 1000) return T._ ("Complete your Clint City Visa");
		var task = ClintCityPassMng.Instance != null ? ClintCityPassMng.Instance.GetTask((int) feature) : null;
		if (task == null || string.IsNullOrEmpty(task.Title)) return T._ ("Keep going in the Clint City Pass");
		return task.Title;
	}

	public const int DECK_TASK_ID = 4;

	/// <summary>
	/// Returns true without prompting when no view instance exists or the feature is unlocked.
	/// Otherwise it shows the lock reason and returns false so the caller can stop. The reason
	/// appears as a home toast whose button opens the UITK list or this view, or as a generic popup
	/// when no toast view exists.
	/// </summary>
	public static bool RequireUnlocked(PassFeature feature)
	{
		if (Instance == null || Instance.IsFeatureUnlocked(feature)) return true;
		var reason = LockReason(feature);
		if (NewUI.HomeToastView.Instance != null)
			NewUI.HomeToastView.Instance.ShowActionToast(reason, T._ ("See the Pass"),
				() => { if (ClintCityPassUITKView.Instance != null) ClintCityPassUITKView.Instance.ShowList(); else Instance.Show(); });
		else
			GenericPopupView.Instance.Show(T._ ("Locked"), reason);
		return false;
	}

	public static bool DeckStepPending()
	{
		return ClintCityPassMng.DeckStepPending();
	}

	public bool IsFeatureUnlocked(PassFeature taskID)
	{
		return Presenter.IsFeatureUnlocked(taskID);
	}

	public bool IsFeatureKnownLocked(PassFeature taskID)
	{
		return Presenter.IsFeatureKnownLocked(taskID);
	}

	public void OnMoreInfos()
	{
		LinkURL.OpenSitePage("/game/rules/?question=150");
	}

	public int GetPassTasksCountForCategory(PassTask.CATEGORY category) { return Presenter.TasksCountForCategory(category); }

	public int GetCompletedPassTasksCountForCategory(PassTask.CATEGORY category)
	{
		return Presenter.CompletedTasksCountForCategory(category);
	}

	public bool IsCategoryComplete(PassTask.CATEGORY category) { return Presenter.IsCategoryComplete(category); }

	public Image GetHighlightImage(PassHighlight highlight)
	{
		return null;
	}

	// HighlightUI handles spotlight/text display
	public string GetHighlightTargetKey(PassHighlight highlight)
	{
		return Presenter.HighlightTargetKey(highlight);
	}

	// HighlightUI handles spotlight/text display
	public bool GetIsHighlightTextTop(PassHighlight highlight)
	{
		return ClintCityPassPresenter.IsHighlightTextTop(highlight);
	}

	// HighlightUI handles spotlight/text display
	public string GetHighlightText(PassHighlight highlight)
	{
		// Only non-empty keys are translated; null or empty keys are returned unchanged.
		var tmp = Presenter.HighlightTextKey(highlight);
		if (!string.IsNullOrEmpty(tmp)) return T._(tmp);
		return tmp;
	}

	public void RunHomePassFlow(bool first, Action onDone) { Presenter.RunHomePassFlow(first, onDone); }

	public PassHighlight GetHighlightAfterDialog(int taskID)
	{
		return ClintCityPassPresenter.HighlightAfterDialog(taskID);
	}

	/// <summary>
	/// HighlightView calls this after each spotlight and keeps chaining until it returns
	/// PassHighlight.NONE.
	/// </summary>
	public PassHighlight GetHighlightAfterHighlight(PassHighlight highlight)
	{
		return ClintCityPassPresenter.HighlightAfterHighlight(highlight);
	}

	// ─── MVP composition root ────────────────────────────────────────────────

	// Adapters: the catalogue + completion maps + server I/O live in the MNG, reached
	// through the IClintCityPassData/IClintCityPassHost seams.
	private sealed class PassData : IClintCityPassData
	{
		/// <summary>
		/// Each member forwards to ClintCityPassMng.Instance without a null check, so the manager
		/// must exist before the presenter uses these.
		/// </summary>
		public List<PassTask> Tasks { get { return ClintCityPassMng.Instance.Tasks; } }
		public PassTask GetTask(int id) { return ClintCityPassMng.Instance.GetTask(id); }
		public int CountForCategory(PassTask.CATEGORY category, bool finished)
		{ return ClintCityPassMng.Instance.GetTasksCountForCategory(category, finished); }
		public void Load(Action done, Action failed)
		{ ClintCityPassMng.Instance.LoadPlayerPass(done, failed); }
		public void MarkViewed(int taskId, Action done) { ClintCityPassMng.Instance.OnPassStepViewed(taskId, done); }
		public void ShowKateTask(int taskId, PassHighlight highlight, PassTask.CATEGORY category, Action<bool> resolved)
		{ ClintCityPassMng.Instance.ShowKateTaskDialog(taskId, true, false, highlight, category, resolved); }
		public void ShowKateCategory(int categoryId) { ClintCityPassMng.Instance.ShowKateCategoryDialog(categoryId); }
		public void VisaMilestone(int taskId) { Telemetry.VisaMilestone(Telemetry.MilestoneForTask(taskId)); }
		/// <summary>
		/// True only when a player is loaded, its level is below 7 and its tutorial is not done.
		/// </summary>
		public bool Newcomer { get { return PlayerMng.Instance != null && PlayerMng.Instance.Player != null && PlayerMng.Instance.Player.LevelNumber < 7 && !PlayerMng.Instance.Player.IsTutorialDone; } }
	}

	private sealed class PassHost : IClintCityPassHost
	{
		/// <summary>
		/// Static so that Show can fill the background text without a host instance; both
		/// properties read PlayerMng.Instance.Player with no null check.
		/// </summary>
		public static string PlayerName { get { return PlayerMng.Instance.Player.Name; } }
		public static long PlayerId { get { return PlayerMng.Instance.Player.ID; } }
		public bool HomeSceneActive { get { return HomeScene.Instance != null && HomeScene.Instance.isActiveAndEnabled; } }
		public bool HomeViewActive { get { return HomeScene.Instance != null && HomeScene.Instance.HomeView.isActiveAndEnabled; } }
		public bool HomeAvailable { get { return HomeScene.Instance != null; } }
		/// <summary>
		/// The home view refresh runs only while that view is active, but the profile refresh
		/// always runs.
		/// </summary>
		public void RefreshPassNotification() { if (HomeViewActive) HomeScene.Instance.HomeView.RefreshPassNotification(); ProfileView.Legacy.RefreshPassNotification(); }
		/// <summary>
		/// ShowClan, BackHome and RefreshLockedContent dereference their singletons unchecked,
		/// unlike the Home* properties above.
		/// </summary>
		public void ShowClan(int clanId) { ClanPopupUITKView.Instance.ShowClan(ClansMng.Instance.GetClan(clanId)); }
		public void BackHome() { HomeScene.Instance.OnHome(true); }
		public void RefreshLockedContent() { HomeScene.Instance.HomeView.RefreshLockedContent(false); }
	}

}
