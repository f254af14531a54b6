using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Events
{
	/// <summary>
	/// One event room as the select shows it: its name and description, its
	/// start, the level range it admits and the underlying item kept for the
	/// Enter click.
	/// </summary>
	public sealed class EventRoom
	{
		/// <summary>
		/// The event name.
		/// </summary>
		public string Name;
		/// <summary>
		/// The event description.
		/// </summary>
		public string Description;
		/// <summary>
		/// The event has not started yet.
		/// </summary>
		public bool IsUpcoming;
		/// <summary>
		/// Whole seconds until the event opens; zero once started.
		/// </summary>
		public long SecondsUntilStart;
		/// <summary>
		/// The lowest level admitted (0 = open).
		/// </summary>
		public int MinLevel;
		/// <summary>
		/// The highest level admitted (0 = open).
		/// </summary>
		public int MaxLevel;
		/// <summary>
		/// (level) => admitted; null = open to every level.
		/// </summary>
		public Func<int, bool> IsLevelAllowed;
		/// <summary>
		/// The underlying item (opaque for the screen).
		/// </summary>
		public object Handle;
	}

	/// <summary>
	/// Presenter for the events select: the room list, the guard of each
	/// room and the footer's site pages.
	/// </summary>
	public sealed class EventsPresenter : IDisposable
	{
		private readonly IEventsHost host;
		private int sequence;

		public EventsListState State { get; private set; }

		public event Action<EventsChange> Changed;

		private readonly List<EventRoom> rooms = new List<EventRoom>();
		public IReadOnlyList<EventRoom> Rooms { get { return this.rooms; } }

		public EventsPresenter(IEventsHost host)
		{
			if (host == null)
				throw new ArgumentNullException("host");
			this.host = host;
		}

		/// <summary>
		/// The site pages behind the footer buttons: the running events and
		/// the event administration.
		/// </summary>
		public const string RunningEventsPage = "/events/list.php";
		public const string CreateEventPage = "/events/admin/";
		/// <summary>
		/// The site page behind the info button: the Events game mode.
		/// </summary>
		public const string MoreInfoPage = "/game/gamemodes/?gamemode=events";

		/// <summary>
		/// The select opened: refresh the list; the answer raises Changed with
		/// the new state (empty when no event is available).
		/// </summary>
		public void Open()
		{
			this.host.ScreenView();
			// Cleared at once so the Loading state never lists old rooms.
			this.rooms.Clear();
			this.State = EventsListState.Loading;
			this.Changed?.Invoke(EventsChange.List);
			// Each Open takes a new number. An answer for an earlier Open, or one arriving after
			// Dispose, sees a different value and is dropped.
			int seq = ++this.sequence;
			this.host.LoadEventRooms((List<EventRoom> list) => {
				if (seq != this.sequence)
					return;
				this.rooms.Clear();
				if (list != null)
					this.rooms.AddRange(list);
				// A null list counts as no rooms, hence Empty.
				this.State = this.rooms.Count == 0 ? EventsListState.Empty : EventsListState.Rooms;
				this.Changed?.Invoke(EventsChange.List);
			});
		}

		/// <summary>
		/// Which notice a room's guard shows right now (decreasing priority:
		/// upcoming, under MinLevel, over MaxLevel).
		/// </summary>
		public EventBlock BlockOf(EventRoom r)
		{
			// Upcoming outranks the level checks.
			if (r.IsUpcoming)
				return EventBlock.Upcoming;
			int level = this.host.PlayerLevel;
			// Only the delegate decides admission. MinLevel and MaxLevel merely choose which
			// notice a rejected level gets.
			if (r.IsLevelAllowed == null || r.IsLevelAllowed(level))
				return EventBlock.None;
			if (r.MinLevel > 0 && level < r.MinLevel)
				return EventBlock.MinLevel;
			// Any rejection not below MinLevel reports MaxLevel.
			return EventBlock.MaxLevel;
		}

		/// <summary>
		/// Enter a room when no notice blocks it.
		/// </summary>
		public void Enter(EventRoom r)
		{
			// Uses the same rule as the notice, so a room showing a notice cannot be entered.
			if (this.BlockOf(r) != EventBlock.None)
				return;
			this.host.EnterRoom(r);
		}

		/// <summary>
		/// The running events page button.
		/// </summary>
		public void OpenRunningEvents()
		{
			this.host.OpenSitePage(EventsPresenter.RunningEventsPage);
		}

		/// <summary>
		/// The event administration page button.
		/// </summary>
		public void OpenCreateEvent()
		{
			this.host.OpenSitePage(EventsPresenter.CreateEventPage);
		}

		/// <summary>
		/// The info button: the Events game mode on the site.
		/// </summary>
		public void OpenMoreInfo()
		{
			this.host.OpenSitePage(EventsPresenter.MoreInfoPage);
		}

		/// <summary>
		/// The screen was disabled: its music stops.
		/// </summary>
		public void OnDisabled()
		{
			this.host.StopMusic();
		}

		/// <summary>
		/// The state as one stable string for self-tests: the state and the
		/// name and guard of each room.
		/// </summary>
		public string Snapshot()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("state=").Append(this.State);
			foreach (EventRoom r in this.rooms)
				sb.Append("|").Append(r.Name).Append(":").Append(this.BlockOf(r));
			return sb.ToString();
		}

		public void Dispose()
		{
			// Bumping the sequence makes a pending load answer drop itself.
			++this.sequence;
			this.Changed = null;
		}
	}
}
