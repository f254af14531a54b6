using System;
using System.Collections.Generic;

/// <summary>
/// The community event rooms, running and upcoming (rooms.events).
/// </summary>
public static class EventsHandler
{
	/// <summary>
	/// done gets null when the list could not be loaded, so a failed load differs from no event.
	/// </summary>
	public static void LoadEventRooms(Action<List<Room>> done)
	{
		API.DoSingleApiCall(new APICall("rooms.events", null, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors()) { if (done != null) done(null); return; }
			List<Room> rooms = new List<Room>();
			if (data.Exist("rooms"))
				foreach (object o in data.Get<List<object>>("rooms")) rooms.Add(new Room(new Data(o)));
			if (done != null) done(rooms);
		}, error => { if (done != null) done(null); }));
	}
}
