using System;
using System.Collections.Generic;

/// <summary>
/// Dares between friends: one player bets another won't finish one of their missions in time;
/// the loser owes a dish (the slate). Proposals arrive through the realtime socket; the rest goes
/// through the dares.* calls. A challenger whose dares the player keeps declining is soft-muted:
/// their next dares no longer pop up.
/// </summary>
public static class DaresHandler
{
	const int SOFT_MUTE_DECLINES = 3;
	const string DECLINES_KEY = "DARE_DECLINES_";

	/// <summary>
	/// A line of the slate: what the player and another one owe each other.
	/// </summary>
	public class SlateRow : ServerObject
	{
		private int idPlayer;
		private int owedByMe;
		private int owedToMe;

		public int IDPlayer { get { return idPlayer; } }
		public int OwedByMe { get { return owedByMe; } }
		public int OwedToMe { get { return owedToMe; } }

		public SlateRow(Data data) { SetData(data); }
	}

	/// <summary>
	/// Known from the server's last answer; false until then.
	/// </summary>
	public static bool IsEnabled { get; private set; }

	/// <summary>
	/// Dares waiting for the player's answer.
	/// </summary>
	public static int PendingProposals { get; private set; }

	public static event Action DareSent;

	static bool Failed(ErrorsData errors, bool silent = false)
	{
		if (errors == null || !errors.HasErrors()) return false;
		if (!silent && Popups.Instance != null) Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
		return true;
	}

	static void ReadEnabled(Data data)
	{
		if (data.Exist("enabled")) IsEnabled = data.Get<bool>("enabled");
	}

	static List<T> ReadList<T>(Data data, string key, Func<Data, T> make)
	{
		var list = new List<T>();
		if (data.Exist(key) && data.Get(key) is List<object> items)
			foreach (object o in items) list.Add(make(new Data(o)));
		return list;
	}

	/// <summary>
	/// done(proposed to the player, the player's ongoing dare or null, proposed by the player,
	/// dishes owed to the player, dishes the player owes).
	/// </summary>
	public static void GetState(Action<List<Dare>, Dare, List<Dare>, long, long> done)
	{
		API.DoSingleApiCall(new APICall("dares.state", null, (Data data, ErrorsData errors) =>
		{
			if (Failed(errors, true)) return;
			ReadEnabled(data);
			List<Dare> proposed = ReadList(data, "proposed", d => new Dare(d));
			List<Dare> outgoing = ReadList(data, "outgoing", d => new Dare(d));
			Dare active = data.Exist("active") && data.Get("active") is Dictionary<string, object> a ? new Dare(new Data(a)) : null;
			PendingProposals = proposed.Count;
			if (done != null) done(proposed, active, outgoing, data.Get<long>("owedTotal"), data.Get<long>("owedByTotal"));
		}));
	}

	public static void RefreshPendingCount(Action<int> done)
	{
		API.DoSingleApiCall(new APICall("dares.pending", null, (Data data, ErrorsData errors) =>
		{
			if (Failed(errors, true)) return;
			ReadEnabled(data);
			PendingProposals = data.Get<int>("count");
			if (done != null) done(PendingProposals);
		}));
	}

	public static void Accept(int dareID, Action<Dare> done)
	{
		API.DoSingleApiCall(new APICall("dares.accept", new Dictionary<string, object> { { "dareID", dareID } }, (Data data, ErrorsData errors) =>
		{
			if (Failed(errors)) return;
			if (PendingProposals > 0) PendingProposals--;
			if (done != null) done(data.Exist("dare") ? new Dare(new Data(data.Get("dare"))) : null);
		}));
	}

	public static void Decline(int dareID, Action done)
	{
		API.DoSingleApiCall(new APICall("dares.decline", new Dictionary<string, object> { { "dareID", dareID } }, (Data data, ErrorsData errors) =>
		{
			if (Failed(errors)) return;
			if (PendingProposals > 0) PendingProposals--;
			if (done != null) done();
		}));
	}

	public static void NoteAccepted(int challengerID)
	{
		SaveHandler.RemoveValue(DECLINES_KEY + challengerID);
	}

	public static void NoteDeclined(int challengerID)
	{
		SaveHandler.SetValue(DECLINES_KEY + challengerID, SaveHandler.GetValue<int>(DECLINES_KEY + challengerID, 0) + 1);
	}

	public static bool IsSoftMuted(int challengerID)
	{
		return SaveHandler.GetValue<int>(DECLINES_KEY + challengerID, 0) >= SOFT_MUTE_DECLINES;
	}

	/// <summary>
	/// done(whether the player can be dared, why not, their missions with progress); missions is
	/// never null. silent shows no error popup.
	/// </summary>
	public static void GetPlayerMissions(int idPlayer, Action<bool, string, List<DareMission>> done, bool silent = false)
	{
		API.DoSingleApiCall(new APICall("dares.playerMissions", new Dictionary<string, object> { { "idPlayer", idPlayer } }, (Data data, ErrorsData errors) =>
		{
			if (Failed(errors, silent))
			{
				if (done != null) done(false, errors.GetErrors()[0].Message, new List<DareMission>());
				return;
			}
			if (done != null) done(data.Get<bool>("dareable"), data.Get<string>("reason"), ReadList(data, "missions", d => new DareMission(d)));
		}));
	}

	/// <summary>
	/// Dares a player after a confirmation; the server picks the mission among theirs. stillRelevant
	/// (optional) is asked before showing anything, since the answer comes later.
	/// </summary>
	public static void StartDare(Player target, Func<bool> stillRelevant)
	{
		if (target == null) return;
		GetPlayerMissions(target.ID, (dareable, reason, missions) =>
		{
			if (stillRelevant != null && !stillRelevant()) return;
			if (!dareable || missions.Count == 0)
			{
				Popups.Instance.Show(T._("Dare"), !string.IsNullOrEmpty(reason) ? reason : T._("{0} has no mission to be dared on right now", target.Name), false);
				return;
			}
			Popups.Instance.Show(T._("Dare"), T._("Bet {0} won't finish one of their missions in time?", target.Name), () =>
			{
				API.DoSingleApiCall(new APICall("dares.propose", new Dictionary<string, object> { { "idTarget", target.ID } }, (Data data, ErrorsData errors) =>
				{
					if (Failed(errors)) return;
					if (Toasts.Instance != null) Toasts.Instance.ShowToast(T._("Dare sent to {0}", target.Name));
					if (DareSent != null) DareSent();
				}));
			}, null, false);
		});
	}

	/// <summary>
	/// The slate's lines (tab 0: every player the player has dared or been dared by).
	/// </summary>
	public static void GetTab(int tab, Action<List<SlateRow>> done)
	{
		API.DoSingleApiCall(new APICall("dares.slate", new Dictionary<string, object> { { "tab", tab } }, (Data data, ErrorsData errors) =>
		{
			if (Failed(errors, true)) return;
			if (done != null) done(ReadList(data, "rows", d => new SlateRow(d)));
		}));
	}
}
