/*
 * Keeps the latest contract from the server in Last and refreshes it on demand and on a timer set
 * for when the next contract is due. OnChanged is raised after every refresh. Claim posts a claim,
 * stores the result in LastClaim, shows its rewards and refreshes. Contract turns device time into
 * server time using an offset measured when it was built, and the task and claim types are filled
 * from Data through Hub calls.
 */
using System;
using System.Collections.Generic;

public class ContractHandler
{
	/// <summary>
	/// null until the first successful fetch; a failed fetch leaves the previous value.
	/// </summary>
	public static Contract Last { get; private set; }

	/// <summary>
	/// raised after each completed Refresh, including one whose fetch failed
	/// </summary>
	public static event Action OnChanged;

	// what the last claim gave
	public static ContractClaim LastClaim { get; private set; }

	// does a mission id belong to the current contract ?
	public static bool IsTask(int missionId)
	{
		if (Last == null || !Last.IsOpen || Last.Tasks == null)
		{
			return false;
		}
		foreach (var task in Last.Tasks)
		{
			if (task.MissionId == missionId)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// on an error the callback gets null and no popup is shown; Last is not touched here
	/// </summary>
	public static void Get(Action<Contract> onLoaded)
	{
		API.DoSingleApiCall(new APICall("contract.get", null,
			delegate (Data d, ErrorsData errors)
			{
				if (errors != null && errors.HasErrors())
				{
					if (onLoaded != null)
					{
						onLoaded(null);
					}
					return;
				}
				var contract = new Contract(d);
				if (onLoaded != null)
				{
					onLoaded(contract);
				}
			}));
	}

	/// <summary>
	/// keeps a single contract.get in flight at a time
	/// </summary>
	private static bool loading;
	private static Action pendingDone;

	public static void Refresh(Action onDone = null)
	{
		// callbacks are added before the loading check, so Refresh(a) followed by Refresh(b)
		// before the reply makes one call and runs both a and b
		pendingDone += onDone;
		if (loading)
		{
			return;
		}
		loading = true;
		Get(delegate (Contract c)
		{
			loading = false;
			// read and clear the queue before running it, so a callback that calls Refresh starts
			// a new cycle instead of being dropped
			var done = pendingDone;
			pendingDone = null;
			if (c != null)
			{
				// LastClaim is kept on the first load and cleared only when the next contract time
				// moves, meaning a new period has started
				if (Last != null && Last.NextContractAt != c.NextContractAt)
				{
					LastClaim = null;
				}
				Last = c;
				ScheduleNext(c);
			}
			if (OnChanged != null)
			{
				OnChanged.Invoke();
			}
			if (done != null)
			{
				done();
			}
		});
	}

	// refreshes once the next contract is due
	private static int timerId = -1;

	/// <summary>
	/// cancels any earlier timer so only one is pending; with no next time, or one already past,
	/// nothing is scheduled. With NextContractAt 1000 and ServerNow 940 the refresh fires after 62
	/// seconds
	/// </summary>
	private static void ScheduleNext(Contract c)
	{
		if (timerId >= 0)
		{
			LeanTween.cancel(timerId);
		}
		timerId = -1;
		var remaining = c.NextContractAt - c.ServerNow;
		if (c.NextContractAt <= 0 || remaining <= 0)
		{
			return;
		}
		// a little after the next contract time
		timerId = LeanTween.delayedCall(remaining + 2f, () =>
		{
			// cleared first so a later ScheduleNext does not cancel this finished tween's id
			timerId = -1;
			Refresh();
		}).id;
	}

	/// <summary>
	/// on an error the popup is shown and a refresh resyncs the state, but onClaimed is not called.
	/// On success LastClaim is set before Refresh, which may clear it again if the next contract
	/// time has changed
	/// </summary>
	public static void Claim(Action<ContractClaim> onClaimed)
	{
		API.DoSingleApiCall(new APICall("contract.claim", null,
			delegate (Data d, ErrorsData errors)
			{
				if (errors != null && errors.HasErrors())
				{
					Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
					Refresh();
					return;
				}
				var result = new ContractClaim(d);
				LastClaim = result;
				if (result.Rewards.Count > 0)
				{
					Views.Rewards.ShowRewards(result.Rewards);
				}
				Refresh();
				if (onClaimed != null)
				{
					onClaimed(result);
				}
			}));
	}
}

// Server time lets us compute the seconds left before the next contract.
public class Contract
{
	public bool IsOpen;
	public bool IsWelcome;
	public bool BoxOpened;
	public bool BoxCanOpen;
	public int CardSize;
	public int CardStamps;
	public bool CardJokerUsed;
	public List<ContractTask> Tasks = new List<ContractTask>();

	// reference point : the clock can be off on the device
	public long ServerTime;
	public long NextContractAt;
	private readonly long offset;

	public long ServerNow
	{
		// with server 1000 and device 990 at parse time the offset is 10, so a later device time
		// of 1050 gives 1060
		get { return AcuteUtils.Timestamp + offset; }
	}

	public long SecondsLeft
	{
		get { return Math.Max(0, NextContractAt - ServerNow); }
	}

	public Contract(Data d)
	{
		IsOpen = Hub.B(d, "isOpen");
		ServerTime = Hub.L(d, "serverTime");
		NextContractAt = Hub.L(d, "nextContractAt");
		IsWelcome = Hub.B(d, "isWelcome");
		// without a server time the offset is 0 and the device clock is used as is
		offset = ServerTime > 0 ? ServerTime - AcuteUtils.Timestamp : 0;

		foreach (var t in Hub.List(d, "tasks"))
		{
			Tasks.Add(new ContractTask(t));
		}
		var box = Hub.O(d, "box");
		if (box != null)
		{
			BoxOpened = Hub.B(box, "isOpened");
			BoxCanOpen = Hub.B(box, "canOpen");
		}
		var card = Hub.O(d, "card");
		if (card != null)
		{
			CardSize = Hub.I(card, "size");
			CardStamps = Hub.I(card, "stamps");
			CardJokerUsed = Hub.B(card, "jokerUsed");
		}
	}
}

public class ContractTask
{
	public string Slot;
	public int MissionId;
	public string Name;
	public string Description;
	public int Progress;
	public int Goal;
	public bool IsDone;
	public List<string> RewardsDescription;

	public ContractTask(Data d)
	{
		Slot = Hub.S(d, "slot");
		MissionId = Hub.I(d, "missionId");
		Name = Hub.S(d, "name");
		Description = Hub.S(d, "description");
		Progress = Hub.I(d, "progress");
		Goal = Hub.I(d, "goal");
		IsDone = Hub.B(d, "isDone");
		RewardsDescription = Hub.Strings(d, "rewardsDescription");
	}
}

// what one claim gave : the box, the stamp and what the player got
public class ContractClaim
{
	public string Box;
	public int Stamp;
	public List<Reward> Rewards = new List<Reward>();

	public bool IsGold
	{
		get { return Box == "gold"; }
	}

	public bool IsSeventh
	{
		get { return Box == "seventh" || Box == "welcomeSeventh"; }
	}

	public ContractClaim(Data d)
	{
		Box = Hub.S(d, "box");
		Stamp = Hub.I(d, "stamp");
		foreach (var r in Hub.List(d, "rewards"))
		{
			Rewards.Add(new Reward(r));
		}
	}
}
