using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Static client-side state for polling the current battle's status. Every counter and set here is
/// shared by all callers, so concurrent requests see each other's retries and sequence numbers.
/// </summary>
public class StatusHandler
{
    private static bool shouldGetStatus = false;
    private static bool shouldSkipBattleIDCheck = false;

    /// <summary>
    /// Setting true starts the polling coroutine, setting false stops it. The loop also stops
    /// itself through this setter when the fight scene closes or the player disconnects.
    /// </summary>
    public static bool ShouldGetStatus {
        set {
            shouldGetStatus = value;

            if (value) {
                StartGetStatus();
            } else {
                StopGetStatus();
            }
        }
    }

    public static void StartGetStatus()
    {
        Coroutines.SecureStart(GetStatus(), ref getStatusCr);
    }

    public static void StopGetStatus()
    {
        Coroutines.SecureStop(ref getStatusCr);
    }

    /// <summary>
    /// When polling is active this only pushes the tick counter past the threshold of 20, so the
    /// next loop pass sends the request. This avoids a parallel request racing the loop.
    /// </summary>
    public static void GetStatusNow()
    {
        if (shouldGetStatus) {
            statusTicks = 21;
        } else {
            SendGetStatus();
        }
    }

    private static Coroutine getStatusCr;
    /// <summary>
    /// Counts half-second ticks. With a socket connection a request goes out after 21 ticks, about
    /// 10.5 s. Without a socket each tick adds 3, so a request goes out after 7 ticks, about 3.5 s.
    /// </summary>
    private static int statusTicks = 0;
    /// <summary>
    /// Shared busy-retry counter, used both by the ongoing-battle lookup (max 5) and by status
    /// requests (max MAX_BUSY_RETRIES). It resets on any successful answer.
    /// </summary>
    private static int currentStatusTries = 0;
    // Battles the player explicitly left. Polling must never resurrect them.
    private static readonly List<long> finishedBattleIDs = new List<long>();
    // Ongoing battle IDs the server answered "not a fighter of" for. Their status
    // requests are refused until this goes stale, so the client cannot hammer the
    // server with status polls for a battle it does not belong to.
    private static readonly Dictionary<long, float> refusedBattleIDs = new Dictionary<long, float>();
    private const float REFUSAL_MEMORY_SECONDS = 60f;
    // Consecutive "not a fighter" answers tolerated (with the player fully in
    // PLAYING state) before the battle is torn down instead.
    private static int unknownBattleTries = 0;
    private const int UNKNOWN_BATTLE_RETRIES = 2;
    /// <summary>
    /// statusSeq is bumped for every request sent. appliedStatusSeq is the highest sequence whose
    /// answer was applied, so a response carrying a lower number is dropped.
    /// </summary>
    private static long statusSeq;
    private static long appliedStatusSeq;
    /// <summary>
    /// Also compared against the server error code: code 10 is treated as "busy, retry later".
    /// </summary>
    const int MAX_BUSY_RETRIES = 10;

    // ──────────────────────────────────────────────
    //  Polling loop
    // ──────────────────────────────────────────────

    static IEnumerator GetStatus()
    {
        // Starting at 0 means the first request waits a full cycle, unless GetStatusNow pushes the
        // counter forward.
        statusTicks = 0;

        while (shouldGetStatus)
        {
            if (!BattleMng.Presentation.SceneOpen)
            {
                ShouldGetStatus = false;
                yield break;
            }

            if (statusTicks > 20)
            {
                SendGetStatus();
                statusTicks = 0;
            }

            yield return new WaitForSeconds(0.5f);

            // A lost player connection ends polling. A lost socket only speeds up polling, because
            // HTTP status polls are then the only way to see updates.
            if (!PlayerMng.Instance.IsConnected)
            {
                ShouldGetStatus = false;
            }
            else if (!SocketMng.Instance.IsConnected)
            {
                statusTicks += 3;
            }
            else
            {
                statusTicks++;
            }
        }
    }

    /// <summary>
    /// Requests the status of the battle the player is currently in, looking up
    /// the ongoing battle on the server when none is known locally.
    /// </summary>
    public static void SendGetStatus(Action cb = null)
    {
        TeamBattleMng.Instance.GetTeamBattleStatus(() => {
            if (BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null
                && BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.PLAYING)
            {
                ForceStatusInBattle(cb);
                return;
            }

            if (TeamBattleMng.Instance.IsInTeamBattle())
            {
                SendStatus(TeamBattleMng.Instance.CurrentTeam.TeamBattle.WatchingBattleTurnID, -1, true, cb);
                return;
            }

            // MatchmakingMng.BattleID takes precedence over the local battle's ID when it is
            // non-zero.
            if (BattleMng.Instance.CurrentBattle != null)
            {
                SendStatus(MatchmakingMng.Instance.BattleID != 0
                        ? MatchmakingMng.Instance.BattleID
                        : BattleMng.Instance.CurrentBattle.ID, -1, false, cb);
            }
            else
            {
                API.DoSingleApiCall(new APICall("battles.ongoingBattleID", null, new Action<Data, ErrorsData>((data, errors) =>
                {
                    if (errors != null && errors.HasErrors())
                    {
                        // A busy answer is retried every 0.5 s, at most 5 times. Any other error
                        // only reports back.
                        if (errors.Errors[0].ErrorCode == MAX_BUSY_RETRIES && currentStatusTries < 5)
                        {
                            currentStatusTries++;
                            LeanTween.delayedCall(0.5f, new Action(() => {
                                SendGetStatus(cb);
                            }));
                        }
                        else
                        {
                            cb?.Invoke();
                        }
                        return;
                    }

                    currentStatusTries = 0;
                    if (data.Exist("battle"))
                    {
                        MatchmakingMng.Instance.BattleID = data.GetData("battle").Get<long>("id");
                    }

                    SendStatus(MatchmakingMng.Instance.BattleID, -1, false, cb);
                }), null));
            }
        });
    }

    /// <summary>
    /// True when the last received status describes a battle actually in progress,
    /// so a battle that is still present but finished is not flagged as live.
    /// </summary>
    public static bool LastStatusLive { get; private set; }

    /// <summary>
    /// Remembers that this battle is over, so the status polling can never revive it.
    /// </summary>
    public static void MarkBattleFinished(long battleID)
    {
        if (battleID == 0 || finishedBattleIDs.Contains(battleID)) return;

        finishedBattleIDs.Add(battleID);

        if (finishedBattleIDs.Count > 8) {
            finishedBattleIDs.RemoveAt(0);
        }
    }

    /// <summary>True while this battle is still refused by the server.</summary>
    private static bool IsRefused(long battleID)
    {
        // A refusal expires 60 s of real time after it was recorded. The expired entry is removed
        // lazily here.
        float refusedAt;
        if (!refusedBattleIDs.TryGetValue(battleID, out refusedAt)) return false;

        if (Time.realtimeSinceStartup - refusedAt < REFUSAL_MEMORY_SECONDS) {
            return true;
        }

        refusedBattleIDs.Remove(battleID);
        return false;
    }

    /// <summary>
    /// Tries to reconnect the account to a battle that is still ongoing on the
    /// server, and always reports back so a flow waiting on the answer can never
    /// hang.
    /// </summary>
    public static void RejoinOngoingBattle(Action onNone)
    {
        API.DoSingleApiCall(new APICall("battles.ongoingBattleID", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            long battleID = 0;

            if (errors == null || !errors.HasErrors())
            {
                if (data != null && data.Exist("battle")) {
                    battleID = data.GetData("battle").Get<long>("id");
                }
            }

            if (battleID <= 0)
            {
                onNone?.Invoke();
                return;
            }

            // Reconnect deliberately: lift any refusal left over from an earlier answer.
            refusedBattleIDs.Remove(battleID);

            MatchmakingMng.Instance.BattleID = battleID;

            SendStatus(battleID, -1, false, new Action(() => {
                bool joined = BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null
                                && BattleMng.Instance.CurrentBattle.ID == battleID
                                && BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.PLAYING;

                if (!joined) {
                    onNone?.Invoke();
                }
            }));
        }), null));
    }

    /// <summary>
    /// round -1 means no "round" parameter is sent. Zero and non-negative values are sent as they
    /// are. Team battles bypass the finished-battle filter, because the watched battle turn ID is
    /// not a battle the player left.
    /// </summary>
    private static void SendStatus(long battleID, int round, bool teamBattle, Action cb)
    {
        if (battleID <= 0 || IsRefused(battleID)
            || (!teamBattle && finishedBattleIDs.Contains(battleID)))
        {
            cb?.Invoke();
            return;
        }

        Dictionary<string, object> parameters = new Dictionary<string, object>() {
            {"id", battleID}
        };
        if (round >= 0) parameters.Add("round", round);

        // The sequence number is taken at send time, so answers are ordered by request order, not
        // by arrival order.
        long seq = ++statusSeq;
        API.DoSingleApiCall(new APICall("battles.status", parameters,
            (d, e) => OnGetStatusReceived(d, e, cb, seq, battleID, teamBattle)));
    }

    private static void OnGetStatusReceived(Data data, ErrorsData errors, Action cb, long seq, long battleID, bool teamBattle)
    {
        if (errors != null && errors.HasErrors())
        {
            var errorCode = errors.GetErrors()[0].ErrorCode;

            // 1 means the server does not report this battle as one this
            // account is fighting in.
            if (errorCode == 1)
            {
                bool playing = BattleMng.Presentation.SceneOpen && BattleMng.Instance != null
                               && BattleMng.Instance.CurrentBattle != null
                               && BattleMng.Instance.CurrentBattle.ID == battleID
                               && BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.PLAYING;

                // The player is clearly in this battle (fight scene open, state
                // playing): keep the battle and retry shortly instead of tearing
                // it down.
                if (playing && unknownBattleTries < UNKNOWN_BATTLE_RETRIES)
                {
                    unknownBattleTries++;
                    LeanTween.delayedCall(1.5f, new Action(() => {
                        if (BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null
                            && BattleMng.Instance.CurrentBattle.ID == battleID)
                        {
                            ForceStatusInBattle(cb);
                        }
                        else
                        {
                            cb?.Invoke();
                        }
                    }));
                    return;
                }

                unknownBattleTries = 0;

                // Remember the refusal so this battle is not polled again for a while.
                refusedBattleIDs[battleID] = Time.realtimeSinceStartup;

                // Not this player's battle: stop refetching it and park the player
                // back in the lobby, unless they already moved on to another battle.
                ShouldGetStatus = false;
                currentStatusTries = 0;

                // BattleID is cleared only when it still points at the refused battle, so a newer
                // matchmaking result is kept.
                if (MatchmakingMng.Instance.BattleID == battleID) {
                    MatchmakingMng.Instance.BattleID = 0;
                }

                if (BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null
                    && (BattleMng.Instance.CurrentBattle.ID == battleID || BattleMng.Instance.CurrentBattle.ID == 0))
                {
                    BattleMng.Instance.CurrentBattle = null;

                    if (BattleMng.Presentation.SceneOpen) {
                        ScenesMng.Instance.ShowHome();
                    }
                }

                cb?.Invoke();
            }
            else if (errors.Errors[0].ErrorCode == MAX_BUSY_RETRIES)
            {
                currentStatusTries++;

                // Retry delays are 1 s for tries 1 to 5 and 5 s for tries 6 to 10. The 11th busy
                // answer gives up and resets the counter.
                if (currentStatusTries > MAX_BUSY_RETRIES)
                {
                    currentStatusTries = 0;
                    cb?.Invoke();
                }
                else
                {
                    float delay = (currentStatusTries <= 5) ? 1f : 5f;
                    LeanTween.delayedCall(delay, new Action(() => {
                        // Re-send in the context of the battle we are currently in,
                        // never by blindly restarting polling (which could reactivate
                        // a stale battle ID).
                        if (BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null
                            && BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.PLAYING)
                        {
                            ForceStatusInBattle(cb);
                        }
                        else
                        {
                            SendGetStatus(cb);
                        }
                    }));
                }
            }
            else
            {
                cb?.Invoke();
            }

            return;
        }

        // Error answers return above and never advance appliedStatusSeq. Only successful answers
        // take part in the stale check.
        currentStatusTries = 0;
        unknownBattleTries = 0;

        // Anti-stale: an out-of-order response must never overwrite a newer state.
        if (seq < appliedStatusSeq)
        {
            cb?.Invoke();
            return;
        }
        appliedStatusSeq = seq;

        if (data.Exist("battle"))
        {
            var battleData = data.GetData("battle");

            // Compare by battle ID.
            if (BattleMng.Instance.CurrentBattle != null
                && BattleMng.Instance.CurrentBattle.ID != 0
                && BattleMng.Instance.CurrentBattle.ID == battleData.Get<long>("id"))
            {
                // The server may send the tutorial flag under either casing. It is copied into the
                // battle data under one key, with the lower-case one preferred.
                if (data.Exist("tutorial")) {
                    battleData.AddSingleData("Tutorial", data.Get("tutorial"));
                } else if (data.Exist("Tutorial")) {
                    battleData.AddSingleData("Tutorial", data.Get("Tutorial"));
                }

                LastStatusLive = battleData.Exist("status")
                                 && BattleConfig.GetGameStatusFromString(battleData.Get<string>("status")) == BattleConfig.GAMESTATUS.PLAYING;

                BattleMng.Instance.UpdateBattle(battleData);
                BattleMng.Presentation.FlushRoundLog();

                // The fight scene opens only for a playing battle or a team battle, and for a team
                // battle only when its step is 5 or there is no team battle.
                if (ScenesMng.Instance.CurrentScene != "Fight"
                    && (teamBattle || BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.PLAYING)
                    && (TeamBattleMng.Instance.CurrentTeam == null
                        || TeamBattleMng.Instance.CurrentTeam.TeamBattle == null
                        || TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 5))
                {
                    ScenesMng.Instance.ShowFight();
                }
            }
            else
            {
                if (finishedBattleIDs.Contains(battleData.Get<long>("id")))
                {
                    cb?.Invoke();
                    return;
                }

                // A solo battle that is not playing and is not the local one gets recorded as
                // finished and its matchmaking ID cleared, rather than loaded.
                if (!teamBattle && BattleConfig.GetGameStatusFromString(battleData.Get<string>("status")) != BattleConfig.GAMESTATUS.PLAYING)
                {
                    MarkBattleFinished(battleData.Get<long>("id"));

                    if (MatchmakingMng.Instance.BattleID == battleData.Get<long>("id")) {
                        MatchmakingMng.Instance.BattleID = 0;
                    }

                    cb?.Invoke();
                    return;
                }

                // Polling stops before a new battle object replaces the current one.
                ShouldGetStatus = false;

                if (data.Exist("tutorial")) {
                    battleData.AddSingleData("Tutorial", data.Get("tutorial"));
                } else if (data.Exist("Tutorial")) {
                    battleData.AddSingleData("Tutorial", data.Get("Tutorial"));
                }

                BattleMng.Instance.CurrentBattle = new Battle(battleData);
            }
        }

        cb?.Invoke();
    }

    public static void ForceStatusInBattle(Action cb = null)
    {
        if (BattleMng.Instance == null || BattleMng.Instance.CurrentBattle == null)
        {
            cb?.Invoke();
            return;
        }

        if (TeamBattleMng.Instance.IsInTeamBattle())
        {
            // A team battle asks for the full battle (round -1) once after a reload request;
            // otherwise it asks from the previous local round. The reload flag is consumed here.
            int round = (TeamBattleMng.Instance.ShouldReloadCompleteBattle) ? -1 : BattleMng.Instance.CurrentBattle.LocalRound - 1;
            TeamBattleMng.Instance.ShouldReloadCompleteBattle = false;
            SendStatus(TeamBattleMng.Instance.CurrentTeam.TeamBattle.WatchingBattleTurnID, round, true, cb);
        }
        else
        {
            SendStatus(MatchmakingMng.Instance.BattleID != 0
                    ? MatchmakingMng.Instance.BattleID
                    : BattleMng.Instance.CurrentBattle.ID,
                    BattleMng.Instance.CurrentBattle.LocalRound - 1, false, cb);
        }
    }
}
