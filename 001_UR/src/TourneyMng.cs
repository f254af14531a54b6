/*
 * Keeps the tournament planning as a list of TournamentPeriod objects and answers timing questions
 * about it. LoadTourneyPlanning rebuilds the list from server data. The getters scan it for the
 * period containing now, or for the next one to start. Assigning OnTournamentPeriodDecreased
 * starts or stops a once-per-second tick that invokes the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TourneyMng : MonoBehaviour
{
	public static TourneyMng Instance;
	private List<TournamentPeriod> planning = new List<TournamentPeriod>();
	private Action onTournamentPeriodDecreased;
	private Coroutine refreshTournamentPeriodTimersCr;

	public Action OnTournamentPeriodDecreased
	{
		get
		{
			return this.onTournamentPeriodDecreased;
		}

		set
		{
			this.onTournamentPeriodDecreased = value;

			// A non-null callback (re)starts the ticking coroutine; assigning null stops it.
			if (this.onTournamentPeriodDecreased != null &&
			    this.onTournamentPeriodDecreased.GetInvocationList().Count() > 0)
			{
				Coroutines.SecureStart(RefreshTournamentPeriodTimers(), ref this.refreshTournamentPeriodTimersCr);
			}
			else
			{
				Coroutines.SecureStop(ref this.refreshTournamentPeriodTimersCr);
			}
		}
	}

	public TourneyMng()
	{
		Instance = this;
	}

	public void LoadTourneyPlanning(Data data)
	{
		this.planning.Clear();
		if (data.Exist("planning"))
		{
			// Could be an outdated Array or an object
			if (data.Get("planning") is Dictionary<string, object>)
			{
				foreach (var kvp in data.GetData("planning").GetData())
				{
					foreach (var val in kvp.Value as List<object>)
					{
						this.planning.Add(new TournamentPeriod(new Data(val)));
					}
				}
			}
			else if (data.Get("planning") is List<object>)
			{
				foreach (var val in data.Get("planning") as List<object>)
				{
					this.planning.Add(new TournamentPeriod(new Data(val)));
				}
			}
		}
	}

	public int GetCurrentTournamentPeriodInSecondsFromNow()
	{
		TournamentPeriod current = null;
		foreach (var period in this.planning)
		{
			// Takes the first period that has started and not ended; 0 means none is running.
			if (period.TournamentStartTimeFromNowInSec <= 0 && period.TournamentEndTimeFromNowInSec > 0)
			{
				current = period;
				break;
			}
		}

		if (current == null)
			return 0;

		return current.TournamentEndTimeFromNowInSec;
	}

	/// <summary>
	/// Matches a Unix timestamp against half-open [start, end) periods and returns 0 when none
	/// contains it.
	/// </summary>
	public long GetTournamentEndAt(long timestamp)
	{
		foreach (var period in this.planning)
		{
			if (period.StartUnixTime <= timestamp && timestamp < period.EndUnixTime)
			{
				return period.EndUnixTime;
			}
		}
		return 0;
	}


	public int GetNextTournamentPeriodInSecondsFromNow()
	{
		TournamentPeriod next = null;
		foreach (var period in this.planning)
		{
			// Among periods still in the future, keeps the one with the smallest positive start
			// offset; 0 means none is scheduled.
			if (period.TournamentStartTimeFromNowInSec > 0)
			{
				if (next == null || period.TournamentStartTimeFromNowInSec < next.TournamentStartTimeFromNowInSec)
				{
					next = period;
				}
			}
		}

		if (next == null)
			return 0;

		return next.TournamentStartTimeFromNowInSec;
	}

	private IEnumerator RefreshTournamentPeriodTimers()
	{
		// The loop ends once the GameObject is inactive when checked, about a second after the
		// last callback.
		while (this.gameObject.activeSelf)
		{
			yield return new WaitForSecondsRealtime(1f);
			if (this.onTournamentPeriodDecreased != null)
			{
				this.onTournamentPeriodDecreased();
			}
		}
	}

	public bool IsTourneyRunning()
	{
		foreach (var period in this.planning)
		{
			if (period.TournamentStartTimeFromNowInSec <= 0 && period.TournamentEndTimeFromNowInSec > 0)
			{
				return true;
			}
		}
		return false;
	}
}
