using System;
using System.Collections.Generic;

/// <summary>
/// Entering and leaving a room, and the players in the room the player is in.
/// </summary>
public static class RoomsHandler
{
	/// <summary>
	/// failed gets the server's first error, or null when the call itself failed.
	/// </summary>
	public static void JoinRoom(long roomID, Action joined, Action<Error> failed)
	{
		API.DoSingleApiCall(new APICall("rooms.join", new Dictionary<string, object> { { "roomID", roomID } }, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				if (failed != null) failed(errors.GetErrors()[0]);
				return;
			}
			if (joined != null) joined();
		}, error => { if (failed != null) failed(null); }));
	}

	public static void LeaveRoom(Action left = null)
	{
		API.DoSingleApiCall(new APICall("rooms.leave", null, (Data data, ErrorsData errors) =>
		{
			if (left != null) left();
		}));
	}

	public static void GetPlayersInRoom(Action<List<Player>> loaded, Action failed)
	{
		API.DoSingleApiCall(new APICall("rooms.players", null, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				if (failed != null) failed();
				return;
			}
			var players = new List<Player>();
			if (data.Exist("players"))
				foreach (object p in data.Get<List<object>>("players")) players.Add(new Player(new Data(p)));
			if (loaded != null) loaded(players);
		}, error => { if (failed != null) failed(); }));
	}

	/// <summary>
	/// Why a room refused the player: the server's message, else a text for its code (1: level
	/// outside the room's range, 2: room closed).
	/// </summary>
	public static string JoinRefusalText(Error error)
	{
		if (error == null) return T._("You can't enter this room right now");
		if (!string.IsNullOrEmpty(error.Message)) return error.Message;
		switch (error.ErrorCode)
		{
			case 1: return T._("Your level doesn't allow you to enter this room");
			case 2: return T._("This room is closed right now");
			default: return T._("You can't enter this room right now");
		}
	}
}
