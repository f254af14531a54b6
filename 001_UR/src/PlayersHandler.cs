/*
 * Wraps the API calls for player relations, namely emote mutes and the blacklist, and keeps two
 * in-memory ID sets that mirror the server's answers. Mute and blacklist changes go through Call,
 * which sends the player ID and, on success, passes the response to ReadMutes or ReadBlacklist.
 * Those readers replace a whole set from the ID list the server returns, instead of adding or
 * removing one ID locally. IsEmoteMuted and IsBlacklisted read only these sets, so both return
 * false until a load or change call succeeds. Clear empties both sets.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// API des relations entre joueurs :
/// - mutes d'emotes : les emotes d'un joueur n'atteignent pas celui qui l'a muté
/// - blacklist
///
/// Le frontend garde aussi un cache local des identifiants concernés.
/// </summary>
public static class PlayersHandler
{
    static readonly HashSet<int> emoteMutes = new HashSet<int>();
    static readonly HashSet<int> blacklist = new HashSet<int>();

    /// <summary>
    /// These properties expose the live sets themselves, so any caller that modifies them changes
    /// what the lookups return.
    /// </summary>
    public static HashSet<int> EmoteMutes => emoteMutes;
    public static HashSet<int> Blacklist => blacklist;

    /// <summary>
    /// Une blacklist implique les mutes : un joueur blacklisté a aussi ses emotes muets.
    /// </summary>
    public static bool IsEmoteMuted(int playerID)
    {
        // IDs of zero or below are never treated as muted. A blacklisted player counts as muted
        // even when absent from emoteMutes.
        return playerID > 0 && (emoteMutes.Contains(playerID) || blacklist.Contains(playerID));
    }

    public static bool IsBlacklisted(int playerID)
    {
        return playerID > 0 && blacklist.Contains(playerID);
    }

    public static void LoadEmoteMutes(Action onLoaded = null)
    {
        API.DoSingleApiCall(new APICall("players.emoteMutes", null, (data, errors) =>
        {
            // On error this returns with no popup and no callback, unlike the other calls here.
            if (errors != null && errors.HasErrors()) return;
            ReadMutes(data);
            onLoaded?.Invoke();
        }));
    }

    public static void MuteEmotes(int playerID, Action onDone = null)
    {
        Call("players.muteEmotes", playerID, ReadMutes, onDone);
    }

    public static void UnmuteEmotes(int playerID, Action onDone = null)
    {
        Call("players.unmuteEmotes", playerID, ReadMutes, onDone);
    }

    public static void LoadBlacklist(Action<List<Player>> onLoaded)
    {
        API.DoSingleApiCall(new APICall("players.blacklist", null, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            // The ID set is refreshed from "blacklistedPlayerIds", while the Player objects for
            // the callback come separately from "players".
            ReadBlacklist(data);

            var players = new List<Player>();
            if (data.Exist("players"))
            {
                foreach (object o in data.Get<List<object>>("players"))
                    players.Add(new Player(new Data(o)));
            }
            onLoaded?.Invoke(players);
        }));
    }

    public static void AddToBlacklist(int playerID, Action onDone = null)
    {
        Call("players.addToBlacklist", playerID, ReadBlacklist, onDone);
    }

    public static void RemoveFromBlacklist(int playerID, Action onDone = null)
    {
        Call("players.removeFromBlacklist", playerID, ReadBlacklist, onDone);
    }

    static void Call(string call, int playerID, Action<Data> read, Action onDone)
    {
        var parameters = new Dictionary<string, object>() { { "idPlayer", playerID } };
        API.DoSingleApiCall(new APICall(call, parameters, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }
            // read runs before onDone, so the callback already sees the updated set.
            read(data);
            onDone?.Invoke();
        }));
    }

    static void ReadMutes(Data data)
    {
        ReadIDs(data, "mutedPlayerIds", emoteMutes);
    }

    static void ReadBlacklist(Data data)
    {
        ReadIDs(data, "blacklistedPlayerIds", blacklist);
    }

    static void ReadIDs(Data data, string key, HashSet<int> into)
    {
        // When the key is missing, the set is kept as it was. When present, the set is cleared
        // first, so an empty server list empties it. Entries that don't parse as int are dropped:
        // [12, "34", "x"] gives {12, 34}.
        if (!data.Exist(key)) return;
        into.Clear();
        foreach (object o in data.Get<List<object>>(key))
        {
            int id;
            if (int.TryParse(o.ToString(), out id)) into.Add(id);
        }
    }

    public static void Clear()
    {
        emoteMutes.Clear();
        blacklist.Clear();
    }
}
