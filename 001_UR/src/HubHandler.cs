/*
 * Sends hub calls to the server, turns the replies into hub model objects and reports through
 * callbacks, not return values. Reads send a single call. Writes go through Write, which batches
 * the write with a fresh "hub.get" so the caller also gets an updated board. After writes that
 * change cards, AfterCollectionChange reloads the collection and the player. Subscribe and Bid
 * reload only the player. PlayerRefreshed tells listeners when such a player reload completes.
 */
using System;
using System.Collections.Generic;

public class HubHandler
{
	/// <summary>
	/// Raised only from the completion callback of the player load that RefreshPlayer starts.
	/// </summary>
	public static event Action PlayerRefreshed;

	public static bool IsOpen
	{
		get
		{
			// Gives false, rather than throwing, while the game manager or its client parameters
			// are not set.
			return GameMng.Instance != null && GameMng.Instance.ClientParameters != null
				&& GameMng.Instance.ClientParameters.HubOpen;
		}
	}

	public static void Get(bool fresh, Action<HubBoard> onLoaded, Action<string> onFailed)
	{
		API.DoSingleApiCall(GetCall(fresh, onLoaded, onFailed));
	}

	private static APICall GetCall(bool fresh, Action<HubBoard> onLoaded, Action<string> onFailed)
	{
		string call = "hub.get";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("fresh", fresh);

		// Shared by Get, Write and WorkshopCraft. On success it marks the hub visited before
		// building the board. On error only onFailed runs, and the batched uses pass null for it.
		return new APICall(call, parameters, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				onFailed?.Invoke(errors.Errors[0].Message);
				return;
			}

			if (GameMng.Instance != null && GameMng.Instance.ClientParameters != null)
				GameMng.Instance.ClientParameters.MarkHubVisited();

			onLoaded?.Invoke(new HubBoard(data));
		});
	}

	public static void Picker(int offerId, Action<List<HubPickerEntry>> onLoaded, Action<string> onFailed)
	{
		string call = "hub.picker";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);

		API.DoSingleApiCall(new APICall(call, parameters, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				onFailed?.Invoke(errors.Errors[0].Message);
				return;
			}

			List<HubPickerEntry> spare = new List<HubPickerEntry>();

			// Hub.List skips null entries and yields nothing when "entries" is missing, so
			// onLoaded can receive an empty list rather than an error.
			foreach (Data entry in Hub.List(data, "entries"))
				spare.Add(new HubPickerEntry(entry));

			onLoaded?.Invoke(spare);
		}));
	}

	// A write, and then a fresh read of the board in the same request.
	private static void Write(string call, Dictionary<string, object> parameters, Action<Data> onDone,
		Action<HubBoard> onBoard, Action<int, string> onRefused)
	{
		APIRequest request = new APIRequest();

		// On refusal only onRefused runs, with the first error's code and message, and onDone is
		// skipped.
		request.AddAPICall(new APICall(call, parameters, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				onRefused?.Invoke(errors.Errors[0].ErrorCode, errors.Errors[0].Message);
				return;
			}

			onDone?.Invoke(data);
		}));

		// The board read is queued after the write, with fresh set to true and no failure
		// callback, so a failed board read is not reported. Its callback is separate from the
		// write's, so onBoard is not tied to the write succeeding.
		request.AddAPICall(GetCall(true, onBoard, null));

		API.DoApiRequest(request);
	}

	public static void Order(int offerId, List<HubCopy> copies, Action<List<Reward>, HubDouble> onDone,
		Action<HubBoard> onBoard, Action<int, string> onRefused)
	{
		string call = "hub.order";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);
		parameters.Add("copies", CopyList(copies));

		Write(call, parameters, (data) =>
		{
			// Stays null unless the reply carries a non-null "double" object. OfferId is then
			// overwritten with the ordered offer rather than kept from the reply.
			HubDouble Double = null;

			if (data.Exist("double") && data.Get("double") != null)
			{
				Double = new HubDouble(data.GetData("double"));
				Double.OfferId = offerId;
			}

			AfterCollectionChange();
			// Rewards(data) is evaluated only as an argument of the null-conditional invoke, so
			// with a null onDone the won cards are not added to the local collection.
			onDone?.Invoke(Rewards(data), Double);
		}, onBoard, onRefused);
	}

	public static void Stake(int offerId, List<HubCopy> copies, Action onDone, Action<HubBoard> onBoard,
		Action<int, string> onRefused)
	{
		string call = "hub.stake";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);
		parameters.Add("copies", CopyList(copies));

		Write(call, parameters, (data) =>
		{
			AfterCollectionChange();
			onDone?.Invoke();
		}, onBoard, onRefused);
	}

	// One entry per copy.
	private static List<object> CopyList(List<HubCopy> copies)
	{
		List<object> list = new List<object>();

		foreach (HubCopy copy in copies)
		{
			// For example, a HubCopy with Count 3 adds three identical id/level/state entries, and
			// Count 0 adds none.
			for (int i = 0; i < copy.Count; i++)
			{
				list.Add(new Dictionary<string, object>
				{
					{"id", copy.Card.Id},
					{"level", copy.Card.Level},
					{"state", copy.Card.State}
				});
			}
		}

		return list;
	}

	public static void Buy(int offerId, Action<List<Reward>> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused)
	{
		string call = "hub.buy";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);

		Write(call, parameters, (data) =>
		{
			AfterCollectionChange();
			// As in Order, Rewards runs only when onDone is given.
			onDone?.Invoke(Rewards(data));
		}, onBoard, onRefused);
	}

	public static void Subscribe(int offerId, Action<int> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused)
	{
		string call = "hub.subscribe";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);

		Write(call, parameters, (data) =>
		{
			RefreshPlayer();
			// Reports the reply's "clintzHeld", or 0 when it is absent. Only the player is
			// reloaded, not the collection.
			onDone?.Invoke(Hub.I(data, "clintzHeld"));
		}, onBoard, onRefused);
	}

	public static void Double(int claimId, Action<bool, List<HubGrant>> onDone, Action<HubBoard> onBoard,
		Action<int, string> onRefused)
	{
		string call = "hub.double";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("claimId", claimId);

		Write(call, parameters, (data) =>
		{
			List<HubGrant> grants = new List<HubGrant>();

			foreach (Data grant in Hub.List(data, "grants"))
				grants.Add(new HubGrant(grant));

			AfterCollectionChange();
			// "won" reads as false when missing. grants holds the copies the reply lists.
			onDone?.Invoke(Hub.B(data, "won"), grants);
		}, onBoard, onRefused);
	}

	public static void Register(int offerId, HubCardRef piece, Action onDone, Action<HubBoard> onBoard,
		Action<int, string> onRefused)
	{
		string call = "hub.register";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);
		// The piece is identified by character ID and serial only. Its level and state are not
		// sent.
		parameters.Add("characterId", piece.Id);
		parameters.Add("serial", piece.Serial);

		Write(call, parameters, (data) =>
		{
			AfterCollectionChange();
			onDone?.Invoke();
		}, onBoard, onRefused);
	}

	public static void Exchange(int offerId, HubCardRef piece, Action<HubCardRef> onDone, Action<HubBoard> onBoard,
		Action<int, string> onRefused)
	{
		string call = "hub.exchange";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);
		parameters.Add("characterId", piece.Id);
		parameters.Add("serial", piece.Serial);

		Write(call, parameters, (data) =>
		{
			AfterCollectionChange();
			// Null when the reply has no "piece" key.
			onDone?.Invoke(data.Exist("piece") ? new HubCardRef(data.GetData("piece")) : null);
		}, onBoard, onRefused);
	}

	public static void Bid(int offerId, long maxBid, Action<long> onDone, Action<HubBoard> onBoard, Action<int, string> onRefused)
	{
		string call = "hub.bid";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("offerId", offerId);
		parameters.Add("maxBid", maxBid);

		Write(call, parameters, (data) =>
		{
			RefreshPlayer();
			// Reports the reply's "price", or 0 when it is absent.
			onDone?.Invoke(Hub.L(data, "price"));
		}, onBoard, onRefused);
	}

	public static void History(Action<List<HubHistoryDeal>, int> onLoaded, Action<string> onFailed)
	{
		API.DoSingleApiCall(new APICall("hub.history", null, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				onFailed?.Invoke(errors.Errors[0].Message);
				return;
			}

			List<HubHistoryDeal> deals = new List<HubHistoryDeal>();

			foreach (Data deal in Hub.List(data, "deals"))
				deals.Add(new HubHistoryDeal(deal));

			// "days" comes back with the deals and reads as 0 when absent.
			onLoaded?.Invoke(deals, Hub.I(data, "days"));
		}));
	}

	public static void Workshop(Action<HubWorkshop> onLoaded, Action<string> onFailed)
	{
		API.DoSingleApiCall(WorkshopCall(onLoaded, onFailed));
	}

	private static APICall WorkshopCall(Action<HubWorkshop> onLoaded, Action<string> onFailed)
	{
		return new APICall("hub.workshop", null, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				onFailed?.Invoke(errors.Errors[0].Message);
				return;
			}

			Data workshop = Hub.O(data, "workshop");

			// With no "workshop" object in the reply, neither onLoaded nor onFailed runs.
			if (workshop != null)
				onLoaded?.Invoke(new HubWorkshop(workshop));
		});
	}

	public static void WorkshopCards(string show, string search, int page, Action<HubWorkshopPage> onLoaded,
		Action<string> onFailed)
	{
		string call = "hub.workshopCards";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("show", show);
		// A null search is sent as an empty string.
		parameters.Add("search", search ?? "");
		parameters.Add("page", page);

		API.DoSingleApiCall(new APICall(call, parameters, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				onFailed?.Invoke(errors.Errors[0].Message);
				return;
			}

			onLoaded?.Invoke(new HubWorkshopPage(data));
		}));
	}

	// The craft, the board and the workshop are read back in one request.
	public static void WorkshopCraft(int characterId, int step, Action<HubWorkshopOutcome> onDone,
		Action<HubBoard> onBoard, Action<HubWorkshop> onWorkshop, Action<int, string> onRefused)
	{
		// The request holds the craft, then the board read, then the workshop read, each with its
		// own callback. The two reads report no failures.
		APIRequest request = new APIRequest();

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("characterId", characterId);
		parameters.Add("step", step);

		request.AddAPICall(new APICall("hub.workshopCraft", parameters, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				onRefused?.Invoke(errors.Errors[0].ErrorCode, errors.Errors[0].Message);
				return;
			}

			AfterCollectionChange();
			HubWorkshopOutcome outcome = new HubWorkshopOutcome(data);
			// The burned copies leave the collection card, the lowest levels first, and the crafted card
			// joins it before the reveal, as a deal's cards do (Rewards).
			CollectionData owned = CardsDB.Instance.CollectionCards[characterId].CollectionData;
			// Each copy is removed on its own, asking again for the lowest owned level every time.
			// For example, with copies at levels 1, 1 and 4 and three burned, they go at levels 1,
			// 1 and 4.
			foreach (HubWorkshopCopies burned in outcome.Burned)
				for (int i = 0; i < burned.Copies; i++) owned.RemoveFromOwned(owned.GetLowestOwnedForState(burned.State), burned.State, 1);
			// A "jumpMissed" result adds no card, even when the reply names a crafted one.
			if (outcome.Result != "jumpMissed" && outcome.Crafted != null) CardsDB.Instance.CollectionCards[outcome.Crafted.Id].CollectionData.AddOwned(outcome.Crafted.Level, outcome.Crafted.State, 1);
			onDone?.Invoke(outcome);
		}));

		request.AddAPICall(GetCall(true, onBoard, null));
		request.AddAPICall(WorkshopCall(onWorkshop, null));

		API.DoApiRequest(request);
	}

	private static List<Reward> Rewards(Data data)
	{
		List<Reward> rewards = new List<Reward>();

		foreach (Data reward in Hub.List(data, "rewards"))
		{
			rewards.Add(new Reward(reward));
			// The reveal counts the owned copies with the won card in them: it joins the collection
			// card as the shop's won cards do (AddOwned); the reload that follows replaces that record.
			CardInReward won = rewards[rewards.Count - 1].Card;
			// A reward without a card changes nothing in the local collection.
			if (won != null) CardsDB.Instance.CollectionCards[won.ID].CollectionData.AddOwned(won.Level, won.State, 1);
		}

		return rewards;
	}

	// Reloads the cached collection and the player.
	private static void AfterCollectionChange()
	{
		CollectionHandler.RefreshCardsOwned(null);
		RefreshPlayer();
	}

	private static void RefreshPlayer()
	{
		// PlayerRefreshed fires from the completion callback passed as the second argument of the
		// player load.
		PlayerMng.Instance.LoadPlayer(null, () => PlayerRefreshed?.Invoke(), false);
	}
}
