using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace UR.Game.Screens.FirstLoading
{
	/// <summary>
	/// Presenter for the first-loading screen: the load status, the progress
	/// bar (eased and clamped) and the tilt flipped on status changes while
	/// rendering.
	/// </summary>
	public sealed class FirstLoadingPresenter : IDisposable
	{
		/// <summary>Time constant, in seconds, of the wait border's rise.</summary>
		private const float firstMinuteDelay = 7f;
		/// <summary>How far the wait border rises above the floor.</summary>
		private const float borderSlide = 0.6f;
		/// <summary>Upper bound of the target until loading finished.</summary>
		private const float ceiling = 0.97f;
		/// <summary>
		/// The wait border's value at the moment the screen is shown.
		/// </summary>
		private const float floor = 0.03f;
		/// <summary>Gain of the shown bar's easing toward the target.</summary>
		private const float rejoin = 1.5f;
		/// <summary>Speed (per second) the bar lands at once loading
		/// finished.</summary>
		private const float landing = 2.5f;

		public string Status { get; private set; } = "";
		public float CurrentFill { get; private set; }
		/// <summary>
		/// The bar fill actually shown; eases toward the target every frame.
		/// </summary>
		public float ShownFill { get; private set; }
		public float ShownAt { get; private set; }
		/// <summary>Flipped at every change to a non-empty status while
		/// rendering.</summary>
		public bool TiltLeft { get; private set; }
		public bool Rendering { get; set; }

		public event Action<FirstLoadingChange> Changed;
		/// <summary>
		/// The screen began updating: starts the clock unless it already runs.
		/// </summary>
		public void Enabled(float now)
		{
			// Zero or less means the clock never started. A running clock is kept, so re-enabling
			// does not restart the border's rise.
			if (this.ShownAt <= 0f)
				this.ShownAt = now;
		}

		/// <summary>
		/// The screen was shown (fresh): restart the clock and the bar.
		/// </summary>
		public void Show(float now)
		{
			this.ShownAt = now;
			this.CurrentFill = 0f;
			this.ShownFill = 0f;
			this.Raise(FirstLoadingChange.Reset);
		}

		/// <summary>
		/// A status over a finished fraction: the fraction only ever rises, so
		/// the bar never slides back.
		/// </summary>
		public void SetInfos(string s, float f)
		{
			this.SetStatus(s);
			// Lower fractions are ignored: 0.5 arriving after 0.6 leaves 0.6.
			if (f >= this.CurrentFill)
				this.CurrentFill = f;
		}

		/// <summary>
		/// A status alone: the fraction is left alone.
		/// </summary>
		public void SetText(string s)
		{
			this.SetStatus(s);
		}

		/// <summary>
		/// The status plus a one-step progress: the fraction cannot overrun the
		/// last step.
		/// </summary>
		public void Increment(string s, float step)
		{
			this.SetStatus(s);
			// Capped at 1, e.g. 0.95 + 0.1 gives 1, which Step treats as finished.
			this.CurrentFill = Math.Min(1f, this.CurrentFill + step);
		}

		/// <summary>
		/// The one way a status is set: a change to a non-empty status while
		/// rendering flips the tilt and adds a pop.
		/// </summary>
		public void SetStatus(string s)
		{
			// Compared before the assignment, so repeating the same status still raises Status but
			// gives no Pop and keeps the tilt.
			bool changed = s != this.Status;
			this.Status = s;
			FirstLoadingChange c = FirstLoadingChange.Status;
			if (this.Rendering && changed && !String.IsNullOrEmpty(s))
			{
				this.TiltLeft = !this.TiltLeft;
				c |= FirstLoadingChange.Pop;
			}
			this.Raise(c);
		}

		/// <summary>
		/// One frame of the displayed bar: the target is the fill, held above
		/// a wait border that rises with time and capped below the ceiling
		/// until loading finished; the shown bar moves toward it, faster the
		/// further it is, and lands on 1 once finished.  Returns the shown
		/// fill (0..1).
		/// </summary>
		public float Step(float now, float unscaledDeltaTime)
		{
			float sinceShown = now - this.ShownAt;
			// Border = 0.03 + 0.6 * (1 - e^(-t/7)). That is 0.03 at t = 0, about 0.41 at t = 7 s,
			// and approaches 0.63.
			float waitBorder = floor + borderSlide * (1f - (float)Math.Exp(-sinceShown / firstMinuteDelay));
			bool arrived = this.CurrentFill >= 1f;
			// Until CurrentFill reaches 1 the target stays at or below 0.97, so only a finished
			// load fills the bar.
			float target = arrived ? 1f : Math.Min(Math.Max(this.CurrentFill, waitBorder), ceiling);
			// The delta is clamped to 0.1 s so a long frame hitch cannot jump the bar.
			float dt = Math.Min(unscaledDeltaTime, 0.1f);
			// Speed grows with the gap: a 0.4 gap moves at 0.6 per second. The 0.05 floor keeps it
			// creeping near the target, or when the target lies below the shown bar.
			float speed = arrived ? landing : Math.Max(0.05f, (target - this.ShownFill) * rejoin);
			this.ShownFill = MoveTowards(this.ShownFill, target, speed * dt);
			if (arrived)
				this.ShownFill = MoveTowards(this.ShownFill, 1f, dt * landing);
			return this.ShownFill;
		}

		private static float MoveTowards(float current, float target, float maxDelta)
		{
			// Snaps onto the target when within one step, so the value never overshoots.
			return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
		}

		/// <summary>
		/// The loading state as one stable line (fill, shown bar, status,
		/// tilt side) for self-tests.
		/// </summary>
		public string Snapshot()
		{
			return "fill=" + this.CurrentFill.ToString("0.###", CultureInfo.InvariantCulture) +
				";shown=" + this.ShownFill.ToString("0.###", CultureInfo.InvariantCulture) +
				";status=" + this.Status + ";tilt=" + (this.TiltLeft ? "l" : "r");
		}

		private void Raise(FirstLoadingChange c)
		{
			Action<FirstLoadingChange> h = this.Changed;
			if (h != null)
				h(c);
		}

		public void Dispose()
		{
			this.Changed = null;
		}
	}

	/// <summary>
	/// The tease lines shown while loading: one every Hold seconds, in a
	/// random order rolled anew for every round.
	/// </summary>
	public static class FirstLoadingFlavour
	{
		/// <summary>Seconds each tease entry stays shown.</summary>
		public const float Hold = 2.2f;

		/// <summary>
		/// The tease lines.
		/// </summary>
		public static readonly string[] Keys = {
			T._TAG("Goralion and his agents are finishing the wiring"),
			T._TAG("Cookie is syncing the interfaces"),
			T._TAG("Le Polit is making sure the city is ready"),
			T._TAG("On Saga's go, the Pass handouts begin")
		};

		private static List<string> order;
		/// <summary>
		/// idx indexes order. at is when the current line was shown, or -1 before the first roll.
		/// </summary>
		private static int idx;
		private static float at = -1f;

		/// <summary>
		/// True once the tease has been rolled for the loading screen.
		/// </summary>
		public static bool Started { get { return order != null; } }

		/// <summary>
		/// The tease line currently held.
		/// </summary>
		public static string CurrentKey { get { return order == null ? null : order[idx]; } }

		/// <summary>
		/// When the current line was shown.
		/// </summary>
		public static float ShownAt { get { return at; } }

		/// <summary>
		/// One tick of the flavour: returns the line to hold, moving to the
		/// next one every Hold seconds past the last change; after a round a
		/// fresh order is rolled in which the last line shown does not come
		/// first.  The random source is injected so the flow stays
		/// deterministic in tests.
		/// </summary>
		public static string Next(float now, Func<float> random)
		{
			if (order == null)
			{
				// The first tick rolls the order and returns its first line at once. OrderBy draws
				// one random key per line.
				order = Keys.OrderBy(_ => random()).ToList();
				idx = 0;
				at = now;
			}
			else if (now - at >= Hold)
			{
				idx++;
				if (idx >= order.Count)
				{
					// The round is over: roll a fresh order that does not
					// repeat the last line shown first.
					string signOff = order[order.Count - 1];
					// With a single line the reroll can only repeat it, and the move below keeps
					// it as the only entry.
					order = Keys.OrderBy(_ => random()).ToList();
					if (order[0] == signOff)
					{
						order.RemoveAt(0);
						// The last line of the finished round is moved to the end, so it comes
						// last rather than first.
						order.Add(signOff);
					}
					idx = 0;
				}
				// Measured from this tick, not from at + Hold, so a late tick delays every later
				// line.
				at = now;
			}
			return order[idx];
		}

		/// <summary>
		/// Forget the round, so a relaunch of the loading screen starts fresh.
		/// </summary>
		public static void Reset()
		{
			order = null;
			idx = 0;
			at = -1f;
		}
	}
}
