/*
 * Keeps two pin lists, one for game modes and one for players, in local save storage as
 * comma-separated IDs, under a key suffixed with the current player's ID. Every public member
 * re-reads the stored string through Read, and each change is saved back through Write. Nothing is
 * cached in memory, so the saved value is the only state. SortPinnedFirst uses the stored order to
 * move pinned items ahead of the rest.
 */
using System.Collections.Generic;

/// <summary>
/// Épingles locales des modes de jeu et des joueurs. Pas d'API, rien à expédier sur le
/// réseau. Par joueur : deux comptes sur une même machine ne partagent pas leur liste.
/// </summary>
public static class PinsHandler
{
    private const string MODES_KEY = "PINNED_MODES";
    private const string PLAYERS_KEY = "PINNED_PLAYERS";

    private static string Key(string prefix)
    {
        // Falls back to ID 0 when no player is loaded. Player 42 uses "PINNED_MODES_42", while
        // pins set with no player loaded go to "PINNED_MODES_0".
        int id = (PlayerMng.Instance != null && PlayerMng.Instance.Player != null) ? PlayerMng.Instance.Player.ID : 0;
        return prefix + "_" + id;
    }

    private static List<long> Read(string prefix)
    {
        var list = new List<long>();
        string raw = SaveHandler.GetValue<string>(Key(prefix), "");
        if (string.IsNullOrEmpty(raw)) return list;
        foreach (string part in raw.Split(','))
        {
            long id;
            // Unparsable parts and repeated IDs are skipped, so "3,x,3,7" reads as [3, 7].
            if (long.TryParse(part, out id) && !list.Contains(id)) list.Add(id);
        }
        return list;
    }

    private static void Write(string prefix, List<long> list)
    {
        SaveHandler.SetValue(Key(prefix), string.Join(",", list));
    }

    public static List<long> PinnedModes => Read(MODES_KEY);
    public static List<long> PinnedPlayers => Read(PLAYERS_KEY);

    public static bool IsModePinned(long modeID) => Read(MODES_KEY).Contains(modeID);
    public static bool IsPlayerPinned(long playerID) => Read(PLAYERS_KEY).Contains(playerID);

    public static void ToggleMode(long modeID) => Toggle(MODES_KEY, modeID);
    public static void TogglePlayer(long playerID) => Toggle(PLAYERS_KEY, playerID);

    public static void UnpinPlayer(long playerID)
    {
        var list = Read(PLAYERS_KEY);
        // Saves only when the ID was actually present.
        if (list.Remove(playerID)) Write(PLAYERS_KEY, list);
    }

    private static void Toggle(string prefix, long id)
    {
        var list = Read(prefix);
        // Remove returns false when the ID was absent, and only then is it appended. A new pin
        // therefore goes to the end, which preserves pin order.
        if (!list.Remove(id)) list.Add(id);
        Write(prefix, list);
    }

    /// <summary>
    /// Épinglés d'abord, dans l'ordre d'épinglage, puis le reste dans l'ordre
    /// d'origine.
    /// </summary>
    public static List<T> SortPinnedFirst<T>(List<T> items, System.Func<T, long> idOf, bool players)
    {
        var pinned = players ? Read(PLAYERS_KEY) : Read(MODES_KEY);
        // With null items or no pins, the same list instance is returned unchanged; otherwise a
        // new list is built.
        if (items == null || pinned.Count == 0) return items;

        var first = new List<T>();
        // The outer loop runs over pins, so pinned items follow pin order. For example, pins [7,
        // 2] and item IDs [2, 5, 7] give [7, 2, 5].
        foreach (long id in pinned)
            foreach (T item in items)
                if (idOf(item) == id) first.Add(item);
        var others = new List<T>();
        foreach (T item in items)
            if (!pinned.Contains(idOf(item))) others.Add(item);
        first.AddRange(others);
        return first;
    }
}
