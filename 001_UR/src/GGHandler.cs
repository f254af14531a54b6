/*
 * Sends a GG for a battle and records, per battle ID, which GGs were sent and which were received.
 * It raises an event for each received one. Both static collections are shared by all callers, and
 * no shown code removes entries from them.
 */
using System;
using System.Collections.Generic;

public class GGHandler
{
	public const int REFUSED_NO_GG       = 20;
	public const int REFUSED_ALREADY_SENT = 21;
	public enum Refused { NO_GG = REFUSED_NO_GG, ALREADY_SENT = REFUSED_ALREADY_SENT }

	private static readonly HashSet<long> sent = new HashSet<long>();
	private static readonly Dictionary<long, int> received = new Dictionary<long, int>();

	public static event Action<long, int> OnReceived;

	public static bool HasSent(long battleID)
	{
		return sent.Contains(battleID);
	}

	public static bool HasReceived(long battleID)
	{
		return received.ContainsKey(battleID);
	}

	public static void Send(long battleID, Action onSent, Action<int, string> onRefused)
	{
		string call = "battles.sendGG";

		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("battleId", battleID);

		API.DoSingleApiCall(new APICall(call, parameters, (data, errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				// A refusal because one was already sent still marks the battle as sent, so
				// HasSent becomes true without a successful send.
				if (errors.Errors[0].ErrorCode == REFUSED_ALREADY_SENT)
					sent.Add(battleID);

				onRefused?.Invoke(errors.Errors[0].ErrorCode, errors.Errors[0].Message);
				return;
			}

			sent.Add(battleID);
			onSent?.Invoke();
		}));
	}

	public static void NoteReceived(string valueString)
	{
		// For example, "42:30" records battle 42 with 30 seconds and "42:x" records 0 seconds.
		// "42" alone, or an ID that is not a number, is ignored.
		string[] parts = valueString.Split(':');

		if (parts.Length < 2 || !long.TryParse(parts[0], out long battleID))
			return;

		int.TryParse(parts[1], out int seconds);

		// A second note for the same battle overwrites the seconds and raises the event again.
		received[battleID] = seconds;
		OnReceived?.Invoke(battleID, seconds);
	}
}
