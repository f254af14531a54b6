/*
 * Wraps the team and team-battle server endpoints in static methods. Each method sends one request
 * through API.DoSingleApiCall and shows the first error's message in a popup when the response
 * carries errors. Most then still call the caller's callback, so callers must treat a callback as
 * "request finished", not "request succeeded". Many pass on the "team" sub-object when the
 * response has one, and otherwise the whole response. The only state is the quick-team key and
 * timestamp, which drop repeated quick-team requests for the same mates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TeamBattleHandler
{
    /// <summary>
    /// Sends teams.create with no parameters. The callback runs whether or not the server reported
    /// an error, and it receives nothing.
    /// </summary>
    public static void CreateNewTeam(Action cb)
    {
        API.DoSingleApiCall(new APICall("teams.create", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    // ── Quick team dedup ─────────────────────────────────────────────────────
    // A second quick team request for the same team mates within this many
    // seconds is ignored.
    private static string lastQuickTeamFormation = null;
    /// <summary>
    /// Starting at -999 means the first comparison against realtimeSinceStartup always gives a gap
    /// of at least 999 seconds, so it can never fall inside the 15-second window.
    /// </summary>
    private static float lastQuickTeamFormationTime = -999f;
    private const float QUICK_TEAM_FORMATION_WINDOW = 15f;

    /// <summary>
    /// For quick teams, builds an order-independent key from the mate IDs and skips the request
    /// when the same key was sent less than 15 seconds ago. Non-quick requests neither check nor
    /// update that key.
    /// </summary>
    public static void CreateTeamAndFindOpponents(List<int> matesIDs, bool quickTeam, Action cb)
    {
        if (quickTeam)
        {
            // Sorting a copy leaves the caller's list in its original order.
            List<int> sorted = new List<int>(matesIDs);
            sorted.Sort();
            // For example, mates [7, 3, 12] become "3:7:12", so the same mates given in any order
            // produce the same key.
            string formation = string.Join(":", sorted.ConvertAll(id => id.ToString()).ToArray());

            if (formation.Equals(lastQuickTeamFormation)
                && Time.realtimeSinceStartup - lastQuickTeamFormationTime < QUICK_TEAM_FORMATION_WINDOW)
            {
                // A duplicate still completes the caller's flow through the callback, but no
                // request is sent.
                cb?.Invoke();
                return;
            }

            // The key and time are stored before the request goes out, so an identical quick
            // request is dropped for 15 seconds even if this one then fails.
            lastQuickTeamFormation = formation;
            lastQuickTeamFormationTime = Time.realtimeSinceStartup;
        }

        API.DoSingleApiCall(new APICall("teams.create", new Dictionary<string, object>() {
            { "teamMatesIDs", matesIDs },
            { "fromQuickTeam", quickTeam }
        }, new Action<Data, ErrorsData>((data, errors) => {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    /// <summary>
    /// Fetches the player's team. The callback's first argument is true when there is no usable
    /// team, which means an error came back or the response has no "team" key.
    /// </summary>
    public static void GetCurrentTeam(Action<bool, Data> cb)
    {
        API.DoSingleApiCall(new APICall("teams.get", null, new Action<Data, ErrorsData> ((data, errors) => {
            bool exists = false;
            Data teamData = data;
            if (data.Exist("team")) {
                teamData = data.GetData("team");
                exists = true;
            }
            if (cb != null) {
                // && binds tighter than ||, so this is (has errors) || (no team). When it is true,
                // teamData is the whole response rather than a team object.
                cb(errors != null && errors.HasErrors() || !exists, teamData);
            }
        })));
    }

    /// <summary>
    /// This is the only method here with a separate error callback. On error only cbError runs,
    /// after the popup, and cb is skipped.
    /// </summary>
    public static void InvitePlayerInTeam(int playerID, Action<Data> cb, Action cbError)
    {
        API.DoSingleApiCall(new APICall("teams.invite", new Dictionary<string, object>() {
            { "playerID", playerID }
        }, new Action<Data, ErrorsData>((data, errors) => {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                if (cbError != null) cbError();
                return;
            }

            Data teamData = data;
            if (data.Exist("team")) teamData = data.GetData("team");

            if (cb != null) cb(teamData);
        })));
    }

    /// <summary>
    /// The callback runs even on error and then receives the raw response, since there is no "team"
    /// key to unwrap.
    /// </summary>
    public static void JoinTeam(int teamID, Action<Data> cb)
    {
        API.DoSingleApiCall(new APICall("teams.join", new Dictionary<string, object>() {
            { "teamID", teamID }
        }, new Action<Data, ErrorsData>((data, errors) => {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            Data teamData = data;
            if (data.Exist("team")) teamData = data.GetData("team");

            if (cb != null) cb(teamData);
        })));
            
    }

    public static void KickFromTeam(int playerID, Action<Data> cb)
    {
        API.DoSingleApiCall(new APICall("teams.kick", new Dictionary<string, object>() {
            { "playerID", playerID }
        }, new Action<Data, ErrorsData>((data, errors) => {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            Data teamData = data;
            if (data.Exist("team")) teamData = data.GetData("team");

            if (cb != null) cb(teamData);
        })));
    }

    /// <summary>
    /// Leaving goes through the same teams.kick endpoint as KickFromTeam, with the local player's
    /// own ID as the target.
    /// </summary>
    public static void DeleteOrLeaveTeam(Action cb)
    {
        API.DoSingleApiCall(new APICall("teams.kick", new Dictionary<string, object>() {
            { "playerID", PlayerMng.Instance.Player.ID }
        }, new Action<Data, ErrorsData>((data, errors) => {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    /// <summary>
    /// Marks the player ready in the team and passes the updated team data, or the raw response, to
    /// the callback.
    /// </summary>
    public static void SetReady(Action<Data> cb)
    {
        API.DoSingleApiCall(new APICall("teams.ready", null, new Action<Data, ErrorsData>((data, errors) => {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            Data teamData = data;
            if (data.Exist("team")) teamData = data.GetData("team");

            if (cb != null) cb(teamData);
        })));
    }

    /// <summary>
    /// The caller GameObject is used only as a liveness check for the callback.
    /// </summary>
    public static void GetInvitablePlayers(GameObject caller, Action<List<Player>> cb)
    {
        API.DoSingleApiCall(new APICall("teams.invitablePlayers", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            List<Player> players = new List<Player>();
            if (data.Exist("players"))
            {
                var values = data.Get("players") as List<object>;
                foreach (var d in values)
                {
                    // Each list entry is wrapped in Data and turned into a Player.
                    players.Add(new Player(new Data(d)));
                }
            }

            // Unity's null comparison is also true for a destroyed GameObject, so the callback is
            // skipped if the caller was destroyed while the request was in flight.
            if (caller != null)
            {
                if (cb != null) cb(players);
            }
        })));
    }

    /// <summary>
    /// Starts quick team-battle matchmaking. The callback signals only that the request has
    /// finished.
    /// </summary>
    public static void StartFindingOpponents(Action cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.quickTeamBattle", null, (data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        }));
    }

    /// <summary>
    /// Stops quick team-battle matchmaking. As with the start call, errors show a popup and the
    /// callback still runs.
    /// </summary>
    public static void StopFindingOpponents(Action cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.stopQuickTeamBattle", null, (data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        }));
    }

    public static void GetAvailableClans(Action<List<int>> cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.clans", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            var ret = new List<int>();
            // A missing "clanIDs" list yields an empty result. Each entry is converted
            // to int.
            foreach (var d in (data.Get<List<object>>("clanIDs") ?? new List<object>()))
            {
                // Each entry is converted to an int clan ID with Convert.ToInt32, whatever numeric
                // type the response uses.
                ret.Add(Convert.ToInt32(d));
            }

            if (cb != null) cb(ret);
        })));
    }

    /// <summary>
    /// Works like GetAvailableClans: a missing "charactersData" list yields an empty card list, and
    /// each entry becomes a CardInDeck.
    /// </summary>
    public static void GetPickableCharacters(List<int> pickedClans, Action<List<CardInDeck>> cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.charactersForClans", new Dictionary<string, object>() {
            { "clanIDs", pickedClans }
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            var ret = new List<CardInDeck>();
            foreach (var d in (data.Get<List<object>>("charactersData") ?? new List<object>()))
            {
                ret.Add(new CardInDeck(new Data(d)));
            }

            if (cb != null) cb(ret);
        })));
    }

    /// <summary>
    /// Asks the server to create a battle between the two team IDs. The callback gets no result, so
    /// callers must fetch the new state themselves.
    /// </summary>
    public static void CreateTeamBattle(int teamID, int opponentTeamID, Action cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.create", new Dictionary<string, object>() {
            { "teamID", teamID },
            { "opponentTeamID", opponentTeamID }
        }, new Action<Data, ErrorsData> ((data, errors) => {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    /// <summary>
    /// Sends the team-battle ready flag and hands back the "team" sub-object when the response
    /// contains one.
    /// </summary>
    public static void SetReadyInTeamBattle(int teamBattleID, Action<Data> cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.ready", new Dictionary<string, object>() {
            { "teamBattleID", teamBattleID },
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            Data teamData = data;
            if (data.Exist("team")) teamData = data.GetData("team");

            if (cb != null) cb(teamData);
        })));
    }

    public static void BanClans(int teamBattleID, List<int> clanIDs, Action cb)
    {
        // The clan IDs are sent as an array rather than a list. PickClans below sends the same
        // shape to the pick endpoint.
        API.DoSingleApiCall(new APICall("teambattles.ban", new Dictionary<string, object>() {
            { "clanIDs", clanIDs.ToArray() },
            { "teamBattleID", teamBattleID }
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    public static void PickClans(int teamBattleID, List<int> clanIDs, Action cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.pick", new Dictionary<string, object>() {
            { "clanIDs", clanIDs.ToArray() },
            { "teamBattleID", teamBattleID }
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    public static void CreateDeck(int teamBattleID, List<CardInDeck> cards, Action cb)
    {
        // Each card is flattened into a dictionary holding only its id, level and state, which is
        // all the deck request sends.
        var charactersData = new List<Dictionary<string,object>>();
        foreach (var card in cards)
        {
            charactersData.Add(new Dictionary<string, object>() {
                { "id", card.ID },
                { "level", card.Level },
                { "state", card.State }
            });
        }

        API.DoSingleApiCall(new APICall("teambattles.deck", new Dictionary<string, object>() {
            { "charactersData", charactersData },
            { "teamBattleID", teamBattleID }
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    /// <summary>
    /// Ends the given team battle. Errors show a popup and the callback still runs.
    /// </summary>
    public static void EndTeamBattle(int teamBattleID, Action cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.end", new Dictionary<string, object>() {
            { "teamBattleID", teamBattleID }
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        })));
    }

    public static void GenerateDeck(List<int> clans, Action<List<CardInDeck>> cb)
    {
        // The request needs the current team battle's RoomID. Without a team battle it shows a
        // popup and returns without calling the callback.
        if (TeamBattleMng.Instance.CurrentTeam == null || TeamBattleMng.Instance.CurrentTeam.TeamBattle == null)
        {
            Popups.Instance.Show(T._("Error"), T._("Autodeck not available"));
            return;
        }

        API.DoSingleApiCall(new APICall("autodeck.generate", new Dictionary<string, object>() {
            { "roomID", TeamBattleMng.Instance.CurrentTeam.TeamBattle.RoomID },
            { "selectedClansIDs", clans.ToArray() }
        }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message);
                // Unlike most methods here, an error ends the flow without calling the callback.
                return;
            }

            var ret = new List<CardInDeck>();
            foreach (var d in (data.Get("characters") as List<object>))
            {
                ret.Add(new CardInDeck(new Data(d)));
            }

            if (cb != null) cb(ret);
        })));
    }
    
    /// <summary>
    /// Forfeits the given team battle. The callback runs after the response whether or not it
    /// carried errors.
    /// </summary>
    public static void Forfeit(int teamBattleID, Action cb)
    {
        API.DoSingleApiCall(new APICall("teambattles.forfeit", new Dictionary<string, object>() {
            { "teamBattleID", teamBattleID }
        }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }

            if (cb != null) cb();
        }));
    }
}
