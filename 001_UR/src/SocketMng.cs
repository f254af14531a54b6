/*
 * Keeps one realtime WebSocket connection open for the logged-in player and turns what the server
 * pushes into calls on the game's managers, views and static events. Connect starts TryConnect,
 * which in the JSON protocol first fetches an admission ticket, then opens the socket,
 * authenticates, starts the RefreshConnectionStatus keepalive and polls for incoming strings once
 * per frame. ReceivedString decodes either legacy "code:values" text or a JSON frame into a
 * numeric code plus a colon-joined value string, and hands both to Dispatch. Ping timeouts and
 * failed connects go to WaitAndRetryToConnect, whose delay doubles, while isConnected, isValid and
 * the reconnect callbacks are state these coroutines share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Socket;
using UnityEngine;

public class SocketMng : MonoBehaviour
{

    /// <summary>
    /// Set in Awake; every other class reaches the connection through this, so it refers to the
    /// most recently awakened component.
    /// </summary>
    public static SocketMng Instance;
    /// <summary>
    /// Chooses the wire format for both directions: true sends and expects JSON objects with "type"
    /// or "code" keys, false uses bare words and colon-separated text. It also decides whether
    /// TryConnect asks for an admission ticket first.
    /// </summary>
    public static bool RealtimeV2Enabled = true;

    private bool isConnected = false;
    private bool isTryingToConnect = false;
    private bool disableAutoConnect;
    private bool isPingRunning;
    private bool hasReceivedPong;
    /// <summary>
    /// Seconds before the next reconnect attempt. WaitAndRetryToConnect doubles it, a pong resets
    /// it to 1 and ForceCheckConnection lowers it to 0.1.
    /// </summary>
    private float waitBeforeReconnect = 1f;
    /// <summary>
    /// Failed socket connects still allowed before onReconnectFailed fires; ForceCheckConnection
    /// resets it to 2.
    /// </summary>
    private int reconnectLeft = 2;
    WebSocket w;
    /// <summary>
    /// Set by server code 20. SendString drops any message flagged shouldBeValid until this is
    /// true.
    /// </summary>
    bool isValid;
    /// <summary>
    /// Set by each retry and cleared by code 20, so only a validation that follows a reconnect asks
    /// StatusHandler for fresh status.
    /// </summary>
    bool isReconnected;
    /// <summary>
    /// One-shot callbacks stored by ForceCheckConnection; whichever outcome fires first clears
    /// both.
    /// </summary>
    Action onReconnectSuccess;
    Action onReconnectFailed;
    Coroutine refreshConnectionStatusCr;
    Coroutine waitForPongCr;
    Coroutine tryConnectCr;

    public bool IsConnected => isConnected;

    /// <summary>
    /// These values are the codes Dispatch switches on and also the codes SendDirectEvent sends.
    /// The aliases share values, so BATTLE_EMOTE is 2 and TEAM_EMOTE is 51.
    /// </summary>
    public enum EVENT_TYPE { EMOTE = 2, HOVER_CARD = 5, UNHOVER_CARD = 6, OPEN_PILLZBOX = 7, CLOSE_PILLZBOX = 8, ASK_TEAMMATE_HELP = 49, SEND_TEAMMATE_TIP = 50, SEND_TEAMMATE_EMOTE = 51, BATTLE_EMOTE = EMOTE, TEAM_BATTLE_EMOTE = SEND_TEAMMATE_EMOTE, TEAM_EMOTE = SEND_TEAMMATE_EMOTE };

    public static event Action SeasonProgressed;
    public static event Action PassTaskChanged;
    public static event Action WelcomeReceived;
    public static event Action DareSurfacesChanged;

    public void Awake()
    {
        Instance = this;
    }
    /// <summary>
    /// No-op without a loaded player or while an attempt or a connection is already active, so
    /// repeated calls start at most one TryConnect.
    /// </summary>
    public void Connect()
    {
        if (PlayerMng.Instance.Player == null || isTryingToConnect || isConnected)
        {
            return;
        }

        isTryingToConnect = true;
        StartCoroutine(TryConnect());
    }

    public void Disconnect()
    {
        // Clearing isConnected ends TryConnect's receive loop, which then closes the socket, and
        // makes SendString drop everything sent from now on.
        isConnected = false;

        Coroutines.SecureStop(ref tryConnectCr);
        Coroutines.SecureStop(ref waitForPongCr);
        Coroutines.SecureStop(ref refreshConnectionStatusCr);
    }

    protected void OnApplicationFocus(bool focus)
    {
        // When the app regains focus, a live connection gets a quicker 3-second ping check, plus
        // fresh matchmaking state when no battle is running. The backoff then resets and Connect
        // is called, which does nothing if the socket is already up or connecting.
        if (focus)
        {
            if (isConnected)
            {
                CheckConnection(3f);
                if (!BattleMng.Instance.IsInActiveBattle() && !TeamBattleMng.Instance.IsInTeamBattle())
                {
                    SendControl("matchmakingstate");
                    SendControl("teammatchmakingstate");
                }
            }

            waitBeforeReconnect = 1f;
            Connect();
        }
    }

    /// <summary>
    /// Each pass of the loop lasts about 10 seconds: one ping unless a ping is still pending, then
    /// a request for solo and team matchmaking state every 5 seconds outside battles. It ends when
    /// the object goes inactive, or when it finds the connection lost, in which case it schedules a
    /// retry and stops.
    /// </summary>
    IEnumerator RefreshConnectionStatus()
    {
        //Send ping every 10 seconds to check connection, and wait for ping response 5 sec later
        yield return new WaitForSeconds(5f);

        while (gameObject.activeSelf)
        {
            if (!isConnected)
            {
                StartCoroutine(WaitAndRetryToConnect());
                yield break;
            }

            if (!isPingRunning)
                CheckConnection();

            yield return new WaitForSeconds(5f);

            if (!BattleMng.Instance.IsInActiveBattle() && !TeamBattleMng.Instance.IsInTeamBattle())
            {
                SendControl("matchmakingstate");
                SendControl("teammatchmakingstate");
            }

            yield return new WaitForSeconds(5);

            if (!BattleMng.Instance.IsInActiveBattle() && !TeamBattleMng.Instance.IsInTeamBattle())
            {
                SendControl("matchmakingstate");
                SendControl("teammatchmakingstate");
            }
        }
    }

    public void CheckConnection(float waitTime = 5f)
    {
        // The flags are reset before the ping goes out, so a pong for this ping is what sets
        // hasReceivedPong. isPingRunning keeps RefreshConnectionStatus from stacking another ping
        // on top.
        isPingRunning = true;
        hasReceivedPong = false;
        SendControl("ping");

        Coroutines.SecureStart(WaitForPong(waitTime), ref waitForPongCr);
    }

    void SendControl(string type)
    {
        // In JSON mode "ping" is sent as {"type":"ping"}; in legacy mode the bare word is sent.
        var packet = !RealtimeV2Enabled ? type : Json.Serialize(new Dictionary<string, object> { { "type", type } });
        SendString(packet);
    }

    IEnumerator WaitForPong(float waitTime)
    {
        yield return new WaitForSeconds(waitTime);

        // OnPong sets hasReceivedPong during the wait; if it is still false, the connection is
        // treated as dead.
        if (hasReceivedPong)
        {
            yield break;
        }

        //No ping result
        isConnected = false;
        isPingRunning = false;
        StartCoroutine(WaitAndRetryToConnect());
    }

    public void ReceivedString(string msg)
    {
        // Every incoming message passes through these two Views.Shell calls before any parsing, in
        // both protocols.
        Views.Shell.ScanCjk(msg);
        Views.Shell.ApplyCjkIfWanted();
        if (RealtimeV2Enabled)
        {
            ReceivedFrame(msg);
            return;
        }
        // Legacy keepalive: the server's ping is answered at once and its pong completes
        // CheckConnection.
        if (msg.Equals("ping"))
        {
            SendControl("pong");
            return;
        }
        if (msg.Equals("pong"))
        {
            OnPong();
            return;
        }

        // The limit of 2 splits only at the first colon. "17:123" gives code 17 and value "123",
        // and "29:5:x:y" keeps "5:x:y" whole for Dispatch to split. A non-numeric head parses to
        // 0, which matches no case.
        String[] values = msg.Split(new char[] { ':' }, 2);
        int toCompare = -1;
        int.TryParse(values[0], out toCompare);
        Dispatch(toCompare, values.Length > 1 ? values[1] : "");
    }

    void ReceivedFrame(string msg)
    {
        // Text that is not JSON, or JSON that is not an object, is dropped silently.
        var frame = Json.IsJson(msg) ? Json.Deserialize(msg) as Dictionary<string, object> : null;

        if (frame == null)
        {
            return;
        }

        // Any frame with a "type" key is a control frame and is never dispatched, even if it also
        // carries "code".
        if (frame.ContainsKey("type"))
        {
            var type = Convert.ToString(frame["type"]);
            if (type.Equals("ping"))
            {
                SendControl("pong");
            }
            else if (type.Equals("pong"))
            {
                OnPong();
            }
            return;
        }

        if (!frame.ContainsKey("code"))
        {
            return;
        }

        var valueString = "";
        var rawValues = frame.ContainsKey("values") ? frame["values"] as List<object> : null;
        // The values array is rebuilt into the legacy colon form, so Dispatch handles both
        // protocols the same way. For example {"code":17,"values":[123]} becomes code 17 with
        // "123", and values [5,"Bob","SGk="] become "5:Bob:SGk=". InvariantCulture keeps numbers
        // free of locale formatting.
        if (rawValues != null && rawValues.Count > 0)
        {
            var parts = new string[rawValues.Count];
            for (var i = 0; i < rawValues.Count; i++)
            {
                parts[i] = Convert.ToString(rawValues[i], CultureInfo.InvariantCulture);
            }
            valueString = string.Join(":", parts);
        }

        Dispatch(Convert.ToInt32(frame["code"]), valueString);
    }

    void OnPong()
    {
        // A pong proves the link works, so the backoff returns to 1 second and a pending
        // ForceCheckConnection success callback fires once. Both callbacks are then cleared so
        // neither can fire again.
        hasReceivedPong = true;
        isPingRunning = false;
        waitBeforeReconnect = 1f;

        if (onReconnectSuccess != null)
        {
            onReconnectSuccess();
            onReconnectSuccess = null;
            onReconnectFailed = null;
        }
    }

    /// <summary>
    /// True as soon as any team member other than the local player has emotes muted. With no team,
    /// no member list or no local player, it returns false.
    /// </summary>
    static bool IsTeamMateEmoteMuted()
    {
        var team = TeamBattleMng.Instance != null ? TeamBattleMng.Instance.CurrentTeam : null;
        if (team == null || team.Players == null || PlayerMng.Instance.Player == null) { return false; }
        foreach (var mate in team.Players)
        {
            if (mate.ID != PlayerMng.Instance.Player.ID && PlayersHandler.IsEmoteMuted(mate.ID)) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Throttled reload of the player, since club chat codes can arrive in bursts. A
    /// LastPlayerLoadTime of 100 skips a call at realtime 103 and reloads at 106. A negative time
    /// always reloads.
    /// </summary>
    void RefreshPlayerClub()
    {
        var p = PlayerMng.Instance;
        if (p == null || p.Player == null) return;
        if (p.LastPlayerLoadTime >= 0 && Time.realtimeSinceStartup - p.LastPlayerLoadTime < 5f) return;
        p.LoadPlayer(gameObject, null, false);
    }

    /// <summary>
    /// Parses only the text before the first colon: "3:7" gives 3, while "", "abc" or a number too
    /// large for int give 0. Emote codes use it because their value may carry extra parts.
    /// </summary>
    static int LeadingInt(string valueString)
    {
        var colon = valueString.IndexOf(':');
        var head = colon < 0 ? valueString : valueString.Substring(0, colon);
        int value;
        int.TryParse(head, out value);
        return value;
    }

    void Dispatch(int toCompare, string valueString)
    {
        // value holds the whole string as one int. It stays -1 only when the string is empty; a
        // failed parse such as "3:7" sets it to 0, because TryParse writes 0 on failure.
        int value = -1;
        if (valueString.Length > 0)
        {
            int.TryParse(valueString, out value);
        }

        switch (toCompare)
        {
            case 1:
                // Forces a status refresh and acknowledges the push right away with "ack".
                StatusHandler.ForceStatusInBattle();
                SendControl("ack");
                break;
            case (int)EVENT_TYPE.EMOTE:
                if (BattleMng.Presentation.SceneOpen && BattleMng.Instance.CurrentBattle != null)
                {
                    // Emote codes are shown only while a battle scene is open and a battle exists,
                    // and use LeadingInt so trailing parts are ignored.
                    BattleMng.Presentation.ShowOpponentEmote((EmotesConfig.EMOTE)LeadingInt(valueString), BattleMng.Instance.CurrentBattle.Opponent);
                }
                break;
            case (int)EVENT_TYPE.HOVER_CARD:
                if (BattleMng.Presentation.SceneOpen)
                {
                    BattleMng.Presentation.EnableCardHoverEffect(true, value);
                }
                break;
            case (int)EVENT_TYPE.UNHOVER_CARD:
                if (BattleMng.Presentation.SceneOpen)
                {
                    BattleMng.Presentation.EnableCardHoverEffect(false, value);
                }
                break;
            case (int)EVENT_TYPE.OPEN_PILLZBOX:
                if (BattleMng.Presentation.SceneOpen && BattleMng.Instance.CurrentBattle != null)
                {
                    BattleMng.Presentation.EnableCardPillzingEffect(true, value);
                    BattleMng.Presentation.ShowOpponentEmote(EmotesConfig.EMOTE.PILLZ, BattleMng.Instance.CurrentBattle.Opponent);
                }
                break;
            case (int)EVENT_TYPE.CLOSE_PILLZBOX:
                if (BattleMng.Presentation.SceneOpen)
                {
                    BattleMng.Presentation.EnableCardPillzingEffect(false, value);
                    BattleMng.Presentation.HideOpponentEmote();
                }
                break;
            // Pushed unread counts come straight from value, so an unparseable payload sets the
            // count to 0.
            case 9:
                if (NotificationsMng.Instance != null)
                {
                    NotificationsMng.Instance.SetUnreadNotifications(value);
                }
                Views.Social.OnUnreadPushed(false);
                break;
            case 10: // Got message
                if (NotificationsMng.Instance != null)
                {
                    NotificationsMng.Instance.SetUnreadMessages(value);
                }
                Views.Social.OnUnreadPushed(true);
                break;
            case 11: // Mission UI refresh
                if (MissionsProgressMng.Instance != null)
                {
                    MissionsProgressMng.Instance.LoadMissionsProgress();
                }
                SeasonProgressed?.Invoke();
                break;
            case 12: // Disconnect client
                // Another device took the account: the player is told, then logged out.
                Popups.Instance.Show(T._("Disconnected"), T._("Your account is connected on another device"), false);
                ServerMng.Instance.Logout();
                break;
            case 13: // Set player is Offline
                MatchmakingMng.Instance.IsOnline = false;
                break;
            case 14: // Set player is Online
                MatchmakingMng.Instance.IsOnline = true;
                break;
            case 15: // Matchmaking state modified
                Views.Match.SetMatchmaking(valueString);
                break;
            case 16: // Found opponent
                MatchmakingMng.Instance.FoundOpponent(value);
                break;
            case 17: // Start battle
                // value is stored before the check. An unparseable payload gives 0, which leaves
                // the search running, while an empty payload gives -1, which stops it.
                MatchmakingMng.Instance.BattleID = value;

                StatusHandler.GetStatusNow(); // To get if in battle info

                if (MatchmakingMng.Instance.BattleID != 0)
                {
                    MatchmakingMng.Instance.OnSearchStopped();
                    MatchmakingMng.Instance.HideChallengePopup();
                }
                break;
            case 18: // Search stopped
                MatchmakingMng.Instance.OnSearchStopped();
                break;
            case 19: // Login to socket server
                // The server asks for a login; ValidateConnection calls the login API, and the
                // server's later code 20 completes the handshake.
                ValidateConnection();
                break;
            case 20: // Validated connection
                // Validation completes the handshake. Messages sent with shouldBeValid can flow
                // from now on, a pending reconnect success callback fires once, and matchmaking
                // state is asked for again.
                isValid = true;
                if (RealtimeV2Enabled)
                {
                    // In the JSON protocol club chat starts unavailable here until a later code 21
                    // turns it on.
                    GameMng.Instance.ClubChatAvailable = false;
                }
                if (isReconnected)
                {
                    StatusHandler.GetStatusNow(); // To get if player is in a new battle
                    isReconnected = false;
                }

                if (onReconnectSuccess != null)
                {
                    onReconnectSuccess();
                    onReconnectSuccess = null;
                    onReconnectFailed = null;
                }

                SendControl("matchmakingstate");
                SendControl("teammatchmakingstate");
                break;
            case 21: // Club chat available
                GameMng.Instance.ClubChatAvailable = true;
                RefreshPlayerClub();
                break;
            case 22: // Club chat disabled
                GameMng.Instance.ClubChatAvailable = false;
                RefreshPlayerClub();
                break;
            case 23: // Got club chat message
                ClubChatMng.Instance.AppendMessage(valueString);
                break;
            case 24: // Got club chat system message
                ClubChatMng.Instance.AppendSystemMessage(valueString);
                break;
            case 29: // Received challenge from player
                if (Views.Pass.IsFeatureUnlocked(PassFeature.NEWS))
                {
                    var values29 = valueString.Split(':');
                    // Expects id:x:base64 text. Part 0 is the challenger ID and part 2 is UTF-8
                    // text in base64. Too few parts or bad base64 throw, and TryConnect's catch
                    // logs the exception.
                    MatchmakingMng.Instance.OnReceivedChallengeFromPlayer(Convert.ToInt32(values29[0]), values29[1], Encoding.UTF8.GetString(Convert.FromBase64String(values29[2])));
                }
                break;
            case 30: // Challenge refused
                MatchmakingMng.Instance.OnChallengeRefused();
                break;
            case 34: // Rift path found
                if (Views.Shell.RiftLive)
                {
                    var value34 = valueString.Split(':');
                    // Part 0 is a base64 name and part 1 is a rarity number, combined into one
                    // announcement line.
                    Views.Shell.ShowRiftPathFound(BradaRio.Base64Decode(value34[0]) + " found a " + RiftConfig.GetPathRarityName((RiftConfig.PATH_RARITIES)Convert.ToInt32(value34[1])) + " path!");
                }
                break;
            case 35: //Cards DB update
                CardsDB.Instance.GetLastCardsDataFromServer();
                break;
            case 36: //Clans DB update
                ClansDB.Instance.GetLastClansDataFromServer();
                break;
            case 37: // Advanced notification
                if (Views.Social.AdvancedNotificationsLive)
                {
                    var values37 = valueString.Split(':');
                    // The base64 text in part 1 is optional and defaults to empty.
                    Views.Social.AddAdvancedNotification(new AdvancedNotification(Convert.ToInt32(values37[0]), values37.Length > 1 ? BradaRio.Base64Decode(values37[1]) : ""));
                }
                break;
            case 38: // Team draft online status: OFFLINE
                MatchmakingMng.Instance.IsTeamDraftOnline = false;
                break;
            case 39: // Team draft online status: ONLINE
                MatchmakingMng.Instance.IsTeamDraftOnline = true;
                break;
            case 40: // Team matchmaking state modified
                TeamBattleMng.Instance.SetInMatchmakingInfo(true);
                Views.Match.SetTeamMatchmaking(valueString);
                TeamBattleMng.Instance.GetTeamBattleStatus(); //In case of error in same time
                break;
            case 41: // Team matchmaking
                // The whole payload is a colon-separated list of player IDs, all of which must be
                // integers.
                var teamMemberIDs = valueString.Split(':');
                List<int> playerIDs41 = new List<int>();
                foreach (var playerId in teamMemberIDs)
                {
                    playerIDs41.Add(Convert.ToInt32(playerId));
                }
                TeamBattleHandler.CreateTeamAndFindOpponents(playerIDs41, true, null);
                break;
            case 42: // Stop team matchmaking
                TeamBattleMng.Instance.SetInMatchmakingInfo(false);
                Views.Match.StopTeamMatchmaking();
                TeamBattleMng.Instance.GetTeamBattleStatus(); //In case of error in same time
                break;
            case 43: // Create team battle
                var opp = valueString.Split(':');
                TeamBattleHandler.CreateTeamBattle(Convert.ToInt32(opp[0]), Convert.ToInt32(opp[1]), null);
                break;
            case 44: // Refused Team
                TeamBattleMng.Instance.GetTeamBattleStatus(); //In case of error in same time
                MatchmakingMng.Instance.SetInQueue(false);
                break;
            case 45: // Update team (team composition, etc)
                TeamBattleMng.Instance.GetTeamBattleStatus(); //In case of error in same time
                break;
            case 46: // Start team battle
                TeamBattleMng.Instance.GetTeamBattleStatus(); //In case of error in same time
                if (BattleMng.Presentation.SceneOpen)
                {
                    StatusHandler.ForceStatusInBattle(); //To get team battle opponents info
                }
                break;
            case 47: // Received team invite
                var valuesReceivedInvite = valueString.Split(':');
                // Only parts 1 and 2 are used; part 0 is skipped.
                TeamBattleMng.Instance.OnTeamInviteReceived(valuesReceivedInvite[1], Convert.ToInt32(valuesReceivedInvite[2]));
                break;
            case 48: // Leave team battle (if 1v1)
                TeamBattleMng.Instance.GetTeamBattleStatus(); //In case of error in same time
                break;
            case (int)EVENT_TYPE.ASK_TEAMMATE_HELP:
                if (BattleMng.Presentation.SceneOpen)
                {
                    BattleMng.Presentation.ShowTeamMateNeedHelp();
                }
                break;
            case (int)EVENT_TYPE.SEND_TEAMMATE_TIP:
                if (BattleMng.Presentation.SceneOpen)
                {
                    BattleMng.Presentation.ReceiveTeamTip(valueString);
                }
                break;
            case (int)EVENT_TYPE.SEND_TEAMMATE_EMOTE:
                // Teammate emotes are dropped when any teammate is muted or no team exists.
                // Otherwise they go to a panel chosen by team battle step: no battle shows them in
                // matchmaking, steps 2 and 3 in picks and bans, step 5 in the open battle scene,
                // and any other step shows nothing.
                if (IsTeamMateEmoteMuted() || TeamBattleMng.Instance.CurrentTeam == null) break;
                if (TeamBattleMng.Instance.CurrentTeam.TeamBattle == null)
                {
                    Views.Match.ShowTeamEmote(TeamPanel.Matchmaking, (EmotesConfig.EMOTE)LeadingInt(valueString));
                    break;
                }
                if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 2 || TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 3) //Picks and bans
                {
                    Views.Match.ShowTeamEmote(TeamPanel.PicksAndBans, (EmotesConfig.EMOTE)LeadingInt(valueString));
                    break;
                }
                if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 5 && BattleMng.Presentation.SceneOpen)
                {
                    BattleMng.Presentation.ShowTeamMateEmote((EmotesConfig.EMOTE)LeadingInt(valueString));
                }
                break;
            case 53: // Stop matchmaking validated
                Views.Match.ShowMatchmakingCanceling();
                break;
            case 54: // Stop team matchmaking validated
                Views.Match.ShowTeamMatchmakingCanceling();
                break;
            case 55: // New pass progression
                // The player's pass is reloaded first; the progression refresh, the pass call
                // check and PassTaskChanged run only in its completion callback.
                ClintCityPassMng.Instance.LoadPlayerPass(() =>
                {
                    ClintCityPassMng.Instance.GetLastPassProgression();
                    Views.Pass.CheckAndShowCall();
                    PassTaskChanged?.Invoke();
                });
                break;
            case 56: // Battle live standings changed
            // Solo and team standings codes share one handler that redraws the ranking.
            case 57: // Team battle live standings changed
                if (BattleMng.Presentation.SceneOpen) BattleMng.Presentation.RefreshLeftRanking();
                break;
            case 61: // Club war objective completed (id [<<1]/score [<<2])
                {
                    var warParts = valueString.Split(':');
                    int scoringClubID;
                    // Needs a numeric club ID and at least two parts. A score that does not parse
                    // shows as 0. The toast wording depends on whether the scoring club is the
                    // local player's club.
                    if (warParts.Length >= 2 && int.TryParse(warParts[0], out scoringClubID))
                    {
                        long warScore;
                        long.TryParse(warParts[1], out warScore);
                        var mine = PlayerMng.Instance != null && PlayerMng.Instance.Player != null ? PlayerMng.Instance.Player.Club : null;
                        bool isMine = mine != null && mine.ID == scoringClubID;
                        if (Toasts.Instance != null) Toasts.Instance.ShowToast(isMine ? "🏘 " + T._("Your club completed a war objective! Score: {0}", warScore) : "🏘 " + T._("The opposing club completed a war objective. Their score: {0}", warScore));
                        Views.Social.RefreshClubWarIfOpen();
                    }
                }
                break;
            case 59: // Dare challenge received (id:name:dareID:encoded text[:deadline session [unix] — v3])
                {
                    var dp = valueString.Split(':');
                    // Needs id:name:dareID:base64 text, with an optional fifth part giving a
                    // Unix-seconds deadline. Messages with fewer than four parts are dropped.
                    if (dp.Length < 4) break;
                    var challengerID = Convert.ToInt32(dp[0]);
                    var dareID = Convert.ToInt32(dp[2]);
                    var dareText = Encoding.UTF8.GetString(Convert.FromBase64String(dp[3]));
                    long deadline = dp.Length > 4 ? Convert.ToInt64(dp[4]) : 0;
                    // For a soft-muted challenger no popup is shown; only the dare counters
                    // refresh.
                    if (DaresHandler.IsSoftMuted(challengerID))
                    {
                        RefreshDareSurfaces();
                        break;
                    }
                    string remaining = "";
                    // The remaining-time line appears only for a future deadline. With 90 minutes
                    // left TotalHours is 1.5, so it reads "1h left". With 30 seconds left the
                    // minutes are cut to 0 and raised to 1, so it reads "1min left".
                    if (deadline > 0)
                    {
                        var left = System.DateTimeOffset.FromUnixTimeSeconds(deadline) - System.DateTimeOffset.UtcNow;
                        if (left.TotalMinutes > 0)
                            remaining = "\n" + (left.TotalHours >= 1 ? T._("{0}h left to accept", (int)left.TotalHours) : T._("{0}min left to accept", Mathf.Max(1, (int)left.TotalMinutes)));
                    }
                    // Accepting or declining calls the dare API and refreshes the surfaces in its
                    // callback. The surfaces are also refreshed right after the popup opens, so
                    // pending counts include the new dare.
                    Popups.Instance.Show(T._("Dare"), T._("{0} bets you won't finish \"{1}\" in time. Prove them wrong?", dp[1], dareText) + remaining, () =>
                    {
                        DaresHandler.Accept(dareID, (d) =>
                        {
                            DaresHandler.NoteAccepted(challengerID);
                            if (Toasts.Instance != null) Toasts.Instance.ShowToast(" " + T._("Dare accepted — good luck!"));
                            RefreshDareSurfaces();
                        });
                    }, () =>
                    {
                        DaresHandler.Decline(dareID, () =>
                        {
                            DaresHandler.NoteDeclined(challengerID);
                            RefreshDareSurfaces();
                        });
                    }, false);
                    RefreshDareSurfaces();
                }
                break;
            case 60: // Dare accepted (p[<<1]:duelID[<<2]:dareID[<<3]:encoded text)
                {
                    var ap = valueString.Split(':');
                    // Needs at least four parts, though only part 0 is shown in the toast.
                    if (ap.Length < 4) break;
                    if (Toasts.Instance != null) Toasts.Instance.ShowToast(" " + T._("{0} accepted your dare — the duel is on!", ap[0]));
                    RefreshDareSurfaces();
                }
                break;
            case 62: // Wave from (base64 name [<<1] / id [<<2])
                {
                    var wp = valueString.Split(':');
                    if (wp.Length < 2) break;
                    var waverName = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(wp[0]));
                    var waverID = System.Convert.ToInt32(wp[1]);
                    // A wave is shown only when it comes from someone other than the local player.
                    if (Toasts.Instance != null && PlayerMng.Instance.Player != null && waverID != PlayerMng.Instance.Player.ID)
                        Toasts.Instance.ShowWave(waverName, waverID);
                }
                break;
            case 63: // Breaking Point state pushed
                // Only the part before the first colon is passed on.
                BreakingPointMng.OnStateUpdate(valueString.Split(':')[0]);
                break;
            case 64: // Team note
                GGHandler.NoteReceived(valueString);
                break;
            case 58: // Newcomer announcement (base64 name [<<1] / club [<<2] / id [<<3] — v3)
                if (Views.Pass.IsFeatureUnlocked(PassFeature.NEWS))
                {
                    var np = valueString.Split(':');
                    // Needs base64 name, club and id. The toast skips the local player and obeys
                    // WelcomeHandler.ToastOn, but WelcomeReceived fires for every valid
                    // announcement either way.
                    if (np.Length >= 3)
                    {
                        var newcomerName = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(np[0]));
                        var newcomerID = System.Convert.ToInt32(np[2]);
                        if (Toasts.Instance != null && PlayerMng.Instance.Player != null && newcomerID != PlayerMng.Instance.Player.ID && WelcomeHandler.ToastOn)
                            Toasts.Instance.ShowActionToast("✨ " + T._("{0} just became a citizen of Clint City!", newcomerName), WelcomeHandler.WaveLabel, () => WelcomeHandler.SendWelcome(newcomerID, (result) => { if (Toasts.Instance != null) Toasts.Instance.ShowToast(WelcomeHandler.GetResultText(result, newcomerName)); }));
                        WelcomeReceived?.Invoke();
                    }
                }
                break;
        }
    }

    static void RefreshDareSurfaces()
    {
        // Listeners of DareSurfacesChanged are told only once the pending count has been fetched
        // again; the count itself is not passed on.
        DaresHandler.RefreshPendingCount((count) => DareSurfacesChanged?.Invoke());
    }

    void ForceReconnect()
    {
        // Clears the auto-connect block so that WaitAndRetryToConnect may reconnect again later.
        disableAutoConnect = false;
        if (!IsConnected)
            Connect();
    }

    IEnumerator TryConnect()
    {
        // TryConnect can be scheduled before a player is loaded, so it polls every 0.1 seconds
        // until one exists.
        while (PlayerMng.Instance.Player == null)
        {
            yield return new WaitForSeconds(.1f);
        }

        string ticket = null;
        if (RealtimeV2Enabled)
        {
            var ticketReceived = false;
            // The JSON protocol needs an admission ticket from the login API. Both the success and
            // the error callback set ticketReceived, so the wait ends on either outcome.
            API.DoSingleApiCall(new APICall("general.loginToSocketServer", null, (data, errors) =>
            {
                if (errors == null || !errors.HasErrors())
                {
                    ticket = data != null && data.Exist("ticket") ? data.Get<string>("ticket") : null;
                }
                ticketReceived = true;
            }, (error) => { ticketReceived = true; }, false));
            var waited = 0f;
            // Waits at most 20 seconds of unscaled time, counted frame by frame, so time scaling
            // cannot stretch the wait.
            while (!ticketReceived && waited < 20f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            // The same path handles a timeout, an API error and a reply without a ticket.
            if (string.IsNullOrEmpty(ticket)) //No admission ticket: the socket won't admit us -> retry later
            {
                isTryingToConnect = false;
                isConnected = false;
                StartCoroutine(WaitAndRetryToConnect());
                yield break;
            }
        }

        //Connect to websocket server
        w = new WebSocket(new Uri(RealtimeV2Enabled ? ServerConfig.REALTIME_SOCKET_HOST : ServerConfig.SOCKET_HOST));
        yield return StartCoroutine(w.Connect());
        // Cleared once the connect attempt has finished, whether or not it worked, so Connect can
        // start a new attempt later.
        isTryingToConnect = false;

        //Couldn't connect to server
        if (w.error != null)
        {
            isConnected = false;
            reconnectLeft--;
            // After reconnectLeft reaches zero, a pending ForceCheckConnection failure callback
            // fires once. With the reset value of 2, that happens on the second failed connect.
            if (reconnectLeft <= 0 && onReconnectFailed != null)
            {
                onReconnectFailed();
                onReconnectFailed = null;
                onReconnectSuccess = null;
            }
            StartCoroutine(WaitAndRetryToConnect());
            yield break;
        }

        //Try to login
        isConnected = true;
        if (PlayerMng.Instance.Player == null)
        {
            StartCoroutine(WaitAndRetryToConnect());
            yield break;
        }
        if (RealtimeV2Enabled)
        {
            // Authentication is the first message: a JSON ticket frame in the new protocol, or
            // "id_player:" plus the player ID in the legacy one.
            SendString(Json.Serialize(new Dictionary<string, object> { { "type", "ticket" }, { "ticket", ticket } }));
        }
        else
        {
            SendString("id_player:" + PlayerMng.Instance.Player.ID);
        }

        //Loop to check when an event is receveid
        Coroutines.SecureStart(RefreshConnectionStatus(), ref refreshConnectionStatusCr);
        // The loop polls for at most one incoming string per frame. It ends when isConnected is
        // cleared by Disconnect or a missing pong, when the player is unloaded, or when the socket
        // reports an error. The socket is then closed.
        while (isConnected && PlayerMng.Instance.Player != null)
        {
            string s = w.RecvString();

            if (s != null)
            {
                // A handler that throws on a bad payload is logged, and the receive loop keeps
                // running.
                try
                {
                    ReceivedString(s);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            if (w.error != null)
            {
                break;
            }

            yield return 0;
        }
        w.Close();
    }

    /// <summary>
    /// Waits the current delay plus up to 0.5 seconds of random jitter, then doubles the delay
    /// while it is below 10. From 1 the delays run 1, 2, 4, 8, 16, 16 seconds; from 0.1 they climb
    /// to 12.8 seconds and stay there.
    /// </summary>
    IEnumerator WaitAndRetryToConnect()
    {
        //Server connection
        yield return new WaitForSeconds(waitBeforeReconnect + UnityEngine.Random.Range(0f, .5f));
        if (waitBeforeReconnect < 10f)
        {
            waitBeforeReconnect *= 2;
        }
        if (!IsConnected && !disableAutoConnect)
        {
            // Marks the attempt as a reconnect so that the next code 20 asks for fresh status.
            isReconnected = true;
            Connect();
        }
    }

    void ValidateConnection()
    {
        API.DoSingleApiCall(new APICall("general.loginToSocketServer", null, OnConnectionValidated, null, false));
    }

    void OnConnectionValidated(Data data, ErrorsData errors)
    {
        if (errors != null && errors.HasErrors())
        {
            // Only a failed login clears isValid; a successful one leaves validation to the
            // server's code 20.
            isValid = false;
            return;
        }
    }

    public void SendDirectEvent(long targetID, EVENT_TYPE type, string value, string battleID = "")
    {
        // Requires a connection and an existing socket. The send also uses shouldBeValid, so
        // events are dropped until code 20 has validated the connection.
        if (!isConnected || w == null) return;

        if (RealtimeV2Enabled)
        {
            var values = new List<object>();
            // Empty value and battleID are left out. If value is empty but battleID is not, the
            // battle ID takes the first slot.
            if (value.Length > 0) values.Add(value);
            if (battleID.Length > 0) values.Add(battleID);
            SendString(Json.Serialize(new Dictionary<string, object>
            {
                { "type", "toclient" },
                { "to", targetID },
                { "code", Convert.ToInt32(type) },
                { "values", values }
            }), true);
            return;
        }

        // For example targetID 42, EMOTE and value "3" give "toclient:42:2:3".
        var toSend = "";
        //To client[<<0]/(ID player)[<<1]/(Event type)[<<2]/(Value)[<<3]/(Battle ID)

        toSend += "toclient" + ":"; //To client [<<0]
        toSend += targetID.ToString() + ":"; //(ID Player) [<<1]
        toSend += Convert.ToInt32(type).ToString(); //(Event Type) [<<2]

        if (value.Length > 0)
        {
            toSend += ":" + value; //(Value) [<<3]
        }

        if (battleID.Length > 0)
        {
            toSend += ":" + battleID; //(Battle ID) [<<4]
        }

        SendString(toSend, true);
    }

    public void ForceCheckConnection(Action onReconnect, Action onReconnectFail, bool veryFast = false)
    {
        // Arms the one-shot callbacks, switches to fast 0.1-second backoff and grants two connect
        // tries, then pings with a 0.5 or 1 second timeout. Success comes from a pong or a code
        // 20; failure comes once reconnectLeft runs out.
        onReconnectSuccess = onReconnect;
        onReconnectFailed = onReconnectFail;
        waitBeforeReconnect = 0.1f;
        reconnectLeft = 2;
        CheckConnection(veryFast ? .5f : 1f);
    }

    public void SendString(string toSend, bool shouldBeValid = false)
    {
        // Sends are dropped silently, not queued, while disconnected or when a validated-only
        // message arrives before validation.
        if (!isConnected) return;

        if (shouldBeValid && !isValid) return;

        w.SendString(toSend);
    }
}
