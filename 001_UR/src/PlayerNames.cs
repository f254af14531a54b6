using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Names typed by players: usernames, club names and deck preset names are checked before they
/// are sent, and any name is cleaned before it is shown.
/// </summary>
public static class PlayerNames
{
	const int PLAYER_MIN = 3, PLAYER_MAX = 20;
	const int CLUB_MIN = 3, CLUB_MAX = 30;
	const int PRESET_MIN = 3, PRESET_MAX = 40;

	/// <summary>
	/// A name without control and direction-override characters, trimmed, with inner runs of
	/// spaces made one.
	/// </summary>
	public static string ForDisplay(string name)
	{
		if (string.IsNullOrEmpty(name)) return "";
		var sb = new StringBuilder(name.Length);
		foreach (char c in name)
		{
			if (char.IsControl(c) || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069') || c == '\u200B' || c == '\u200E' || c == '\u200F') continue;
			sb.Append(c);
		}
		return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
	}

	/// <summary>
	/// null when the name is acceptable, otherwise the reason to show. isPlayer checks a username
	/// (letters, digits, '_', '-', '.'), otherwise a club name (spaces allowed too).
	/// </summary>
	public static string Validate(string name, bool isPlayer)
	{
		string n = (name ?? "").Trim();
		int min = isPlayer ? PLAYER_MIN : CLUB_MIN, max = isPlayer ? PLAYER_MAX : CLUB_MAX;
		if (n.Length == 0) return T._("Please enter a name");
		if (n.Length < min || n.Length > max) return T._("The name must be between {0} and {1} characters long", min, max);
		if (n != ForDisplay(n)) return T._("The name contains characters that are not allowed");
		if (isPlayer && !Regex.IsMatch(n, @"^[\p{L}\p{N}_\-.]+$")) return T._("Usernames can only hold letters, digits, '_', '-' and '.'");
		if (!isPlayer && !Regex.IsMatch(n, @"^[\p{L}\p{N}\p{P}\p{S} ]+$")) return T._("The name contains characters that are not allowed");
		return null;
	}

	/// <summary>
	/// Cleans the preset name in place (what gets published), then checks it: null when fine.
	/// </summary>
	public static string ValidatePreset(ref string name)
	{
		name = ForDisplay(name);
		if (name.Length == 0) return T._("Please enter a name");
		if (name.Length < PRESET_MIN || name.Length > PRESET_MAX) return T._("The name must be between {0} and {1} characters long", PRESET_MIN, PRESET_MAX);
		return null;
	}
}
