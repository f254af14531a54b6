using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The club chat: its messages (loaded with clubs.messages, then pushed by the realtime socket),
/// sending through ClubHandler, and the unread state shown by the top bar and the dock.
/// </summary>
public class ClubChatMng : MonoBehaviour
{
	public static ClubChatMng Instance;

	/// <summary>
	/// Save key of the number of club messages the player has seen.
	/// </summary>
	public const string SeenKey = "CLUB_CHAT_SEEN";

	public static event Action UnreadChanged;

	public event Action<ChatBubble> OnMessageAppended;
	public event Action<ChatBubble> OnSystemMessageAppended;
	public event Action OnContentReset;

	public ClubChatMng()
	{
		Instance = this;
	}

	public List<ChatBubble> ChatContent { get; } = new List<ChatBubble>();

	public bool IsLoaded { get; private set; }

	bool hasNewMessage;
	public bool HasNewMessage
	{
		get { return hasNewMessage; }
		set
		{
			if (hasNewMessage == value) return;
			hasNewMessage = value;
			if (UnreadChanged != null) UnreadChanged();
		}
	}

	/// <summary>
	/// Replaces the content with the club's last messages; there is something new when the club
	/// holds more messages than the player has seen.
	/// </summary>
	public void LoadMessages(Action done)
	{
		API.DoSingleApiCall(new APICall("clubs.messages", null, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				if (done != null) done();
				return;
			}
			ChatContent.Clear();
			if (data.Exist("messages"))
				foreach (object m in data.Get<List<object>>("messages"))
					ChatContent.Add(new ChatBubble(new Data(m)));
			IsLoaded = true;
			if (OnContentReset != null) OnContentReset();
			HasNewMessage = ChatContent.Count > SaveHandler.GetValue<int>(SeenKey, 0);
			if (done != null) done();
		}));
	}

	public void SendNewMessage(string text)
	{
		if (string.IsNullOrEmpty(text)) return;
		ClubHandler.SendMessage(text);
	}

	/// <summary>
	/// A message pushed by the socket, as JSON; the player's own messages are not new to them.
	/// </summary>
	public void AppendMessage(string json)
	{
		var bubble = new ChatBubble(json);
		ChatContent.Add(bubble);
		Player me = PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;
		if (me == null || bubble.PlayerID != me.ID) HasNewMessage = true;
		if (OnMessageAppended != null) OnMessageAppended(bubble);
	}

	/// <summary>
	/// A club event pushed by the socket (member joined, war started...), as plain text.
	/// </summary>
	public void AppendSystemMessage(string text)
	{
		var bubble = new ChatBubble(0, "", 0, (int)AcuteUtils.Timestamp, text);
		ChatContent.Add(bubble);
		if (OnSystemMessageAppended != null) OnSystemMessageAppended(bubble);
	}
}
