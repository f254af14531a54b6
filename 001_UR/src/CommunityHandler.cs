/*
 * Wraps the server calls for messaging, notifications and follow relations. Each public method
 * builds an APICall from a name and a parameter dictionary. Its callback either shows the first
 * error in a popup or turns the returned raw list into model objects through Data and passes them
 * on, usually with the server's hasNextPage flag. Message loading and read-marking chain further
 * calls page by page or batch by batch, each started from the previous reply. The only shared
 * state is promotedSuggestionID, which LoadSuggestedFollows writes and IsPromotedSuggestion reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CommunityHandler : MonoBehaviour
{
	/// <summary>
	/// Zero means no promoted player. IsPromotedSuggestion rejects ID 0, so the reset value never
	/// matches anyone.
	/// </summary>
	private static int promotedSuggestionID;

	/// <summary>
	/// Caps the calls per request in MarkConversationsReadFrom. For example, 45 IDs go out as three
	/// sequential requests covering indexes 0-19, 20-39 and 40-44.
	/// </summary>
	private const int MAX_CALLS_PER_BATCH = 20;

	/// <summary>
	/// Loads 50 conversations per page. onFailed runs before the error popup, and it also runs,
	/// without a popup, when the reply has no conversations list. The caller asks for page + 1
	/// itself when the flag it receives is true.
	/// </summary>
	public static void LoadConversations(Action<List<Conversation>, bool> onConversationsLoaded, int page, Action onFailed = null)
	{
		API.DoSingleApiCall(new APICall("messaging.conversations", new Dictionary<string, object>
		{
			{ "page", page },
			{ "nbPerPage", 50 }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				if (onFailed != null)
				{
					onFailed();
				}
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onConversationsLoaded != null)
			{
				var list = data.Get<List<object>>("conversations");
				// A missing list counts as a failure rather than an empty page, so
				// onConversationsLoaded is not called with an empty list here.
				if (list == null)
				{
					if (onFailed != null)
					{
						onFailed();
					}
				}
				else
				{
					var conversations = new List<Conversation>();
					foreach (var item in list)
					{
						conversations.Add(new Conversation(new Data(item)));
					}
					onConversationsLoaded(conversations, data.Get<bool>("hasNextPage"));
				}
			}
		}));
	}

	/// <summary>
	/// Starts at page 0 with a fresh list and fetches every page before calling back once. On an
	/// error the chain stops after the popup, and neither Messages nor the callback is touched.
	/// </summary>
	public static void LoadMessages(Conversation conversation, Action onMessagesLoaded)
	{
		LoadMessagesPage(conversation, 0, new List<Message>(), onMessagesLoaded);
	}

	/// <summary>
	/// The same messages list is passed down the recursion, so each page appends to what earlier
	/// pages gathered.
	/// </summary>
	private static void LoadMessagesPage(Conversation conversation, int page, List<Message> messages, Action onMessagesLoaded)
	{
		API.DoSingleApiCall(new APICall("messaging.conversationMessages", new Dictionary<string, object>
		{
			{ "conversationID", conversation.ConversationID },
			{ "page", page },
			{ "nbPerPage", 100 }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else
			{
				var list = data.Get<List<object>>("messages");
				if (list != null)
				{
					foreach (var item in list)
					{
						messages.Add(new Message(new Data(item)));
					}
				}
				// The chain also stops on a null or empty page, even if hasNextPage is true, so
				// the recursion cannot loop on empty pages. For example, pages of 100, 100 and 30
				// mean three calls and 230 messages.
				if (data.Get<bool>("hasNextPage") && list != null && list.Count > 0)
				{
					LoadMessagesPage(conversation, page + 1, messages, onMessagesLoaded);
				}
				else
				{
					// Messages is assigned once, after the last page, so readers never see a
					// partly loaded conversation.
					conversation.Messages = messages;
					if (onMessagesLoaded != null)
					{
						onMessagesLoaded();
					}
				}
			}
		}));
	}

	/// <summary>
	/// Subject and body are sent through BradaRio.Base64Encode with the encoded flag set. The reply
	/// goes to the other player's ID together with the conversation's ID.
	/// </summary>
	public static void ReplyTo(Conversation conversation, string reply, Action onReplySent)
	{
		API.DoSingleApiCall(new APICall("messaging.send", new Dictionary<string, object>
		{
			{ "toIDOrLogin", conversation.OtherPlayer.ID },
			{ "subject", BradaRio.Base64Encode(conversation.Subject) },
			{ "body", BradaRio.Base64Encode(reply) },
			{ "conversationID", conversation.ConversationID },
			{ "encoded", true }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), SendErrorText(errors.Errors[0]));
			}
			else if (onReplySent != null)
			{
				onReplySent();
			}
		}));
	}

	/// <summary>
	/// Same request as ReplyTo, except that the recipient is the given targetName and no
	/// conversationID is sent.
	/// </summary>
	public static void SendNewMessage(string subject, string reply, string targetName, Action onReplySent)
	{
		API.DoSingleApiCall(new APICall("messaging.send", new Dictionary<string, object>
		{
			{ "toIDOrLogin", targetName },
			{ "subject", BradaRio.Base64Encode(subject) },
			{ "body", BradaRio.Base64Encode(reply) },
			{ "encoded", true }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), SendErrorText(errors.Errors[0]));
			}
			else if (onReplySent != null)
			{
				onReplySent();
			}
		}));
	}
    /// <summary>
    /// Uses the server's message when there is one, otherwise a localized generic text, so the
    /// popup is never blank.
    /// </summary>
    private static string SendErrorText(Error e)
    {
		if (!string.IsNullOrEmpty(e.Message))
		{
			return e.Message;
		}
        return T._("Your message could not be sent.");
    }

	/// <summary>
	/// The server's reply is not used to decide whether more pages exist. That flag is guessed from
	/// the page size: with perPage 10, getting 10 items reports true even if nothing follows, and
	/// getting 7 reports false.
	/// </summary>
	public static void LoadNotifications(Action<List<Notification>, bool> onNotificationsLoaded, int page, Action onFailed = null, int perPage = 10)
	{
		API.DoSingleApiCall(new APICall("notifications.get", new Dictionary<string, object>
		{
			{ "page", page },
			{ "nbPerPage", perPage }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				{
					if (onFailed != null)
					{
						onFailed();
					}
					Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
					// This return is needed because the parsing below is not in an else branch.
					return;
				}
			}
			// A missing key, or a value that is not a List<object>, gives null, and both lead to
			// onFailed.
			var list = (data.Exist("notifications") ? (data.Get("notifications") as List<object>) : null);
			if (list == null)
			{
				if (onFailed != null)
				{
					onFailed();
				}
			}
			else
			{
				var list2 = new List<Notification>();
				foreach (var item in list)
				{
					list2.Add(new Notification(new Data(item)));
				}
				if (onNotificationsLoaded != null)
				{
					onNotificationsLoaded(list2, list2.Count >= perPage);
				}
			}
		}));
	}

	/// <summary>
	/// Reads 50 players per page from the followers key and marks each one as Following.
	/// </summary>
	public static void LoadFollowers(Action<List<Player>, bool> onFollowersLoaded, int page)
	{
		API.DoSingleApiCall(new APICall("spot.followers", new Dictionary<string, object>
		{
			{ "page", page },
			{ "nbPerPage", 50 }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onFollowersLoaded != null)
			{
				var list = new List<Player>();
				foreach (var item in data.Get<List<object>>("followers"))
				{
					var player = new Player(new Data(item));
					// The server doesn't send the relation flags, so they are set from the list
					// being loaded. Followers are marked Following, followed players Followed, and
					// friends both (the community hub marks the friends among these from its friends walk).
					player.Following = true;
					list.Add(player);
				}
				onFollowersLoaded(list, data.Get<bool>("hasNextPage"));
			}
		}));
	}

	public static void LoadFollowed(Action<List<Player>, bool> onFollowedLoaded, int page)
	{
		API.DoSingleApiCall(new APICall("spot.followed", new Dictionary<string, object>
		{
			{ "page", page },
			{ "nbPerPage", 50 }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onFollowedLoaded != null)
			{
				var list = new List<Player>();
				foreach (var item in data.Get<List<object>>("followed"))
				{
					var player = new Player(new Data(item));
					player.Followed = true;
					list.Add(player);
				}
				onFollowedLoaded(list, data.Get<bool>("hasNextPage"));
			}
		}));
	}

	/// <summary>
	/// Friends get both flags, because the relation goes both ways.
	/// </summary>
	public static void LoadFriends(Action<List<Player>, bool> onFriendsLoaded, int page)
	{
		API.DoSingleApiCall(new APICall("spot.friends", new Dictionary<string, object>
		{
			{ "page", page },
			{ "nbPerPage", 50 }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onFriendsLoaded != null)
			{
				var list = new List<Player>();
				foreach (var item in data.Get<List<object>>("friends"))
				{
					var player = new Player(new Data(item));
					player.Followed = true;
					player.Following = true;
					list.Add(player);
				}
				onFriendsLoaded(list, data.Get<bool>("hasNextPage"));
			}
		}));
	}

	/// <summary>
	/// Loads only page 0, so at most 50 friends, and ignores hasNextPage. The list is ordered by
	/// PinsHandler.SortPinnedFirst, keyed on player ID. On an error LoadFriends only shows its
	/// popup, and onLoaded is not called.
	/// </summary>
	public static void LoadFriendsPinnedFirst(Action<List<Player>> onLoaded)
	{
		LoadFriends(delegate(List<Player> friends, bool a)
		{
			onLoaded(PinsHandler.SortPinnedFirst(friends ?? new List<Player>(), (Player f) => f.ID, true));
		}, 0);
	}

	/// <summary>
	/// Shows no popup. The callback gets null on any error or when the reply has no player, so
	/// callers must handle null.
	/// </summary>
	public static void FindPlayerByID(long playerID, Action<Player> onPlayerLoaded)
	{
		API.DoSingleApiCall(new APICall("players.findByID", new Dictionary<string, object>
		{
			{ "id", playerID }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors() || data.Get("player") == null)
			{
				onPlayerLoaded(null);
			}
			else
			{
				onPlayerLoaded(new Player(data.GetData("player")));
			}
		}));
	}

	/// <summary>
	/// Reads the followed key in pages of 10 and marks each player Followed, the same way
	/// LoadFollowed does.
	/// </summary>
	public static void LoadOnlineFollowed(Action<List<Player>, bool> onOnlineFollowedLoaded, int page = 0)
	{
		API.DoSingleApiCall(new APICall("spot.followedOnline", new Dictionary<string, object>
		{
			{ "page", page },
			{ "nbPerPage", 10 }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onOnlineFollowedLoaded != null)
			{
				var list = new List<Player>();
				foreach (var item in data.Get<List<object>>("followed"))
				{
					var player = new Player(new Data(item));
					player.Followed = true;
					list.Add(player);
				}
				onOnlineFollowedLoaded(list, data.Get<bool>("hasNextPage"));
			}
		}));
	}

	/// <summary>
	/// Null-safe, and excludes ID 0 so the unset value matches no one.
	/// </summary>
	public static bool IsPromotedSuggestion(Player p)
	{
		return p != null && p.ID != 0 && p.ID == promotedSuggestionID;
	}

	public static void LoadSuggestedFollows(Action<List<Player>, bool> onSuggestedFollowsLoaded, int page = 0)
	{
		API.DoSingleApiCall(new APICall("spot.suggested", new Dictionary<string, object>
		{
			{ "page", page },
			{ "nbPerPage", 10 }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onSuggestedFollowsLoaded != null)
			{
				var list = new List<Player>();
				// Reset only on the first page, so a promoted player found earlier stays marked
				// while later pages load. If several players are flagged, the last one wins.
				if (page == 0)
				{
					promotedSuggestionID = 0;
				}
				foreach (var item in data.Get<List<object>>("players"))
				{
					var data2 = new Data(item);
					var player = new Player(data2);
					// Checks Exist before Get<bool>, because the promoted key may be absent.
					if (data2.Exist("promoted") && data2.Get<bool>("promoted"))
					{
						promotedSuggestionID = player.ID;
					}
					list.Add(player);
				}
				onSuggestedFollowsLoaded(list, data.Get<bool>("hasNextPage"));
			}
		}));
	}

	/// <summary>
	/// Sends only the player's ID. The player's Followed and Following flags are not changed here,
	/// so the caller updates them in onPlayerFollowed.
	/// </summary>
	public static void FollowPlayer(Player player, Action onPlayerFollowed)
	{
		API.DoSingleApiCall(new APICall("spot.follow", new Dictionary<string, object>
		{
			{ "id", player.ID }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onPlayerFollowed != null)
			{
				onPlayerFollowed();
			}
		}));
	}

	/// <summary>
	/// Mirror of FollowPlayer. Local flags are likewise left to the caller.
	/// </summary>
	public static void UnfollowPlayer(Player player, Action onPlayerUnfollowed)
	{
		API.DoSingleApiCall(new APICall("spot.unfollow", new Dictionary<string, object>
		{
			{ "id", player.ID }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onPlayerUnfollowed != null)
			{
				onPlayerUnfollowed();
			}
		}));
	}

	/// <summary>
	/// Sends the whole ID list as a single parameter in one call.
	/// </summary>
	public static void DeleteConversations(List<long> conversationsIDs, Action onConversationsDeleted)
	{
		API.DoSingleApiCall(new APICall("messaging.deleteConversations", new Dictionary<string, object>
		{
			{ "conversationsIDs", conversationsIDs }
		}, delegate(Data data, ErrorsData errors)
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
			}
			else if (onConversationsDeleted != null)
			{
				onConversationsDeleted();
			}
		}));
	}

	// Marks the conversations as read by loading their first page, sending
	// up to MAX_CALLS_PER_BATCH calls in each multi-call request.
	public static void MarkConversationsRead(List<long> conversationsIDs, Action onDone)
	{
		MarkConversationsReadFrom(conversationsIDs, 0, onDone);
	}

	/// <summary>
	/// The batches run one after another: the next batch is only built from the completion callback
	/// of the previous request. An empty list, or the end of the list, calls onDone with no
	/// request.
	/// </summary>
	private static void MarkConversationsReadFrom(List<long> conversationsIDs, int from, Action onDone)
	{
		if (from >= conversationsIDs.Count)
		{
			if (onDone != null)
			{
				onDone();
			}
			return;
		}
		var next = Math.Min(from + MAX_CALLS_PER_BATCH, conversationsIDs.Count);
		// Shared by this batch's error callbacks and its completion callback. One failed call
		// stops the chain, and in that case onDone never runs.
		var failed = false;
		var request = new APIRequest(delegate
		{
			if (!failed)
			{
				MarkConversationsReadFrom(conversationsIDs, next, onDone);
			}
		});
		for (var i = from; i < next; i++)
		{
			// Asks only for page 0 and passes no success callback, because the reply content is
			// not used.
			request.AddAPICall(new APICall("messaging.conversationMessages",
				new Dictionary<string, object>() { { "conversationID", conversationsIDs[i] }, { "page", 0 } },
				null, delegate(string error) { failed = true; }, false));
		}
		API.DoApiRequest(request);
	}

	/// <summary>
	/// onNotificationsDeleted runs whether or not the server reported errors, and no popup is
	/// shown.
	/// </summary>
	public static void DeleteNotifications(List<int> notificationsIDs, Action onNotificationsDeleted)
	{
		API.DoSingleApiCall(new APICall("notifications.delete", new Dictionary<string, object>()
		{
			{ "notificationsIDs", notificationsIDs }
		}, delegate(Data data, ErrorsData errors)
		{
			if (onNotificationsDeleted != null)
			{
				onNotificationsDeleted();
			}
		}));
	}

	/// <summary>
	/// The errors argument is not consulted. The callback gets an empty list when the reply has no
	/// rewards key.
	/// </summary>
	public static void GetNotificationRewards(int notificationsID, Action<List<Reward>> onRewardsLoaded)
	{
		API.DoSingleApiCall(new APICall("notifications.notificationRewards", new Dictionary<string, object>()
		{
			{ "id", notificationsID }
		}, delegate(Data data, ErrorsData errors)
		{
			var rew = new List<Reward>();
			if (data.Exist("rewards"))
			{
				var rewards = data.Get("rewards") as List<object>;
				foreach (var r in rewards)
				{
					rew.Add(new Reward(new Data(r)));
				}
			}

			if (onRewardsLoaded != null)
			{
				onRewardsLoaded(rew);
			}
		}));
	}
}
