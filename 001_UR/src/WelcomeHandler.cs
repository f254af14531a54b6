using System;
using System.Collections.Generic;

/// <summary>
/// Newcomers to Clint City: the recent arrivals (welcome.recent), waving at one (welcome.send),
/// and whether the player wants a toast when someone arrives.
/// </summary>
public static class WelcomeHandler
{
	const string TOAST_ON_KEY = "WELCOME_TOAST_ON";

	public class WelcomeArrival : ServerObject
	{
		private int playerID;
		private string name;
		private string locale;
		private long arrivalTime;
		private bool hasPresence;
		private bool isOnline;
		private bool welcomed;

		public int PlayerID { get { return playerID; } }
		public string Name { get { return name ?? ""; } }
		public string Locale { get { return locale; } }
		public long ArrivalTime { get { return arrivalTime; } }
		/// <summary>
		/// False when the player hides whether they are online.
		/// </summary>
		public bool HasPresence { get { return hasPresence; } }
		public bool IsOnline { get { return isOnline; } }
		/// <summary>
		/// Whether the player already waved at them.
		/// </summary>
		public bool Welcomed { get { return welcomed; } set { welcomed = value; } }

		public WelcomeArrival(Data data) { SetData(data); }
	}

	public static string WaveLabel { get { return T._("Wave"); } }

	public static bool ToastOn
	{
		get { return SaveHandler.GetValue<bool>(TOAST_ON_KEY, true); }
		set { SaveHandler.SetValue(TOAST_ON_KEY, value); }
	}

	/// <summary>
	/// done gets null when the list could not be loaded.
	/// </summary>
	public static void GetRecentArrivals(Action<List<WelcomeArrival>> done)
	{
		API.DoSingleApiCall(new APICall("welcome.recent", null, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors()) { if (done != null) done(null); return; }
			var list = new List<WelcomeArrival>();
			if (data.Exist("arrivals"))
				foreach (object o in data.Get<List<object>>("arrivals")) list.Add(new WelcomeArrival(new Data(o)));
			if (done != null) done(list);
		}, error => { if (done != null) done(null); }));
	}

	/// <summary>
	/// done gets the server's result code ("sent", "already", "limit"), or "error".
	/// </summary>
	public static void SendWelcome(int playerID, Action<string> done)
	{
		API.DoSingleApiCall(new APICall("welcome.send", new Dictionary<string, object> { { "playerID", playerID } }, (Data data, ErrorsData errors) =>
		{
			string result = errors != null && errors.HasErrors() ? "error" : (data.Get<string>("result") ?? "sent");
			if (done != null) done(result);
		}, error => { if (done != null) done("error"); }));
	}

	public static string GetResultText(string result, string playerName)
	{
		switch (result)
		{
			case "sent": return T._("You waved at {0}!", playerName);
			case "already": return T._("You already waved at {0}", playerName);
			case "limit": return T._("You have waved at enough newcomers for today");
			default: return T._("Your wave could not reach {0}", playerName);
		}
	}
}
