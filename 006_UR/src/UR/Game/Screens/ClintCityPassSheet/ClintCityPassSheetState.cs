using System;
using System.Collections.Generic;

namespace UR.Game.Screens.ClintCityPassSheet
{
	/// <summary>What moved since the last view.</summary>
	[Flags]
	public enum ClintCityPassSheetChange
	{
		/// <summary>
		/// Flags, so one view can carry several changes at once; None means nothing to redraw.
		/// </summary>
		None = 0,
		Opened = 1 << 0,
		Subtitle = 1 << 1,
		Tasks = 1 << 2,
		Close = 1 << 3
	}

	/* ------------------------------------------------------------------ *
	 * Everything the sheet reaches for beyond this namespace, declared   *
	 * once. The host implements it in the old Unity host class; the      *
	 * screen itself only ever sees these methods.                        *
	 * ------------------------------------------------------------------ */
	public interface IClintCityPassSheetHost
	{
		/// <summary>
		/// False when the host cannot serve the sheet; the other members are read only when this
		/// holds.
		/// </summary>
		bool Available { get; }
		string PlayerName { get; }
		long PlayerId { get; }

		/* screen telemetry */
		void ScreenView(string variant);

		/* one-time "the game opened X" telemetry posted before the
		 * task is claimed and the next unlocks */
		void FeatureUnlocked(int taskId);

		/* the task's own calls: claim, clan/city/battle, ... */
		void TapTask(int taskId);
		/// <summary>
		/// A separate unlock call from TapTask, kept on the host like every other effect outside
		/// the sheet.
		/// </summary>
		void UnlockTouchMetro();
		/* a newly claimed daily/weekly task may close the tutorial
		 * that was gating it */
		void CheckFinishTutorial();

		/* the loading modal before the sheet opens; `done` runs when
		 * it has finished */
		void Preload(Action done);

		/* the model's own tasks and per-category counts */
		List<PassTask> Tasks { get; }
		/* the unclaimed task in setup order, null when there is
		 * nothing left */
		PassTask CurrentTask { get; }
		/// <summary>
		/// Counts tasks of one category, split by the finished flag, so finished and unfinished are
		/// two separate calls.
		/// </summary>
		int Count(PassTask.CATEGORY category, bool finished);

		/* marks the task as viewed; `done` is the screen's own
		 * follow-up */
		void MarkViewed(int taskId, Action done);
		/* the overflow-click effect */
		void ClearNotification();

		/* the player's own club, else the clubs discovery modal */
		void ShowClan(int clanId);
		/* the Kate opener's call: uses the host's own pass task for
		 * its title and icon */
		void ShowKateTaskDialog(int taskId, bool finished, bool skipCall, int highlight, PassTask.CATEGORY category);
		/// <summary>
		/// The highlight to apply once the Kate dialog closes for this task; compare it against
		/// HighlightNone and HighlightCollectionFirst.
		/// </summary>
		int HighlightAfterDialog(int taskId);
		int HighlightNone { get; }
		int HighlightCollectionFirst { get; }
		/// <summary>
		/// The one task id that routes to the deck flow rather than the generic task handling.
		/// </summary>
		int DeckTaskId { get; }

		/* the deferred half of the open: back to Home when it is shown */
		void GoHomeIfVisible();
	}
}
