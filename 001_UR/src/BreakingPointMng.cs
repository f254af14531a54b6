/*
 * Keeps the breaking-point event state fetched from the server, plus a clock offset so that
 * countdowns run on server time rather than device time. Load calls the "breakingpoint.get" API
 * and passes the result to Apply. Apply parses it into a BreakingPoint tree, updates the offset,
 * stores Current, schedules a reload for when an invasion or recap ends, and raises Changed. A
 * state pushed by socket triggers a reload after a random delay, which can then show a toast.
 * Every BP* constructor reads its fields through the Obj, Int, Str, Bool and Rewards helpers, so
 * missing or null keys become null, 0, "", false or an empty list instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class BreakingPointMng
{
    public static event Action Changed;
    /// <summary>
    /// Server time minus device time, in AcuteUtils.Timestamp units. It stays 0 until a response
    /// carries a positive serverTime, so until then ServerNow equals device time. Example: server
    /// 1000 and device 990 give an offset of 10.
    /// </summary>
    static long clockOffset;
    /// <summary>
    /// Handle of the pending end-of-phase reload, kept so that a new schedule can stop the old one
    /// first.
    /// </summary>
    static Coroutine clockReload;
    /// <summary>
    /// Separate handle for the socket-triggered reload, so that the two reload paths never cancel
    /// each other.
    /// </summary>
    static Coroutine socketReload;
    public static BreakingPoint Current { get; private set; }

    /// <summary>
    /// Inverse of ServerNow: with an offset of 10, server stamp 1000 maps to device time 990.
    /// </summary>
    public static long ToDeviceTime(long serverStamp) { return serverStamp - clockOffset; }

    /* Every countdown in the UI reads this, never raw device time */
    public static long ServerNow { get { return AcuteUtils.Timestamp + clockOffset; } }

    public static void Load(Action onDone = null)
    {
        // On API errors, onDone still runs but Apply is skipped, so Current and the offset keep
        // their old values. A caller cannot tell a failure from a success through onDone.
        API.DoSingleApiCall(new APICall("breakingpoint.get", null, (data, errors) =>
        {
            if (errors != null && errors.HasErrors()) { if (onDone != null) onDone();
                return;
            }
            Apply(data);
            if (onDone != null)
                onDone();
        }));
    }

    public static void Apply(Data data)
    {
        // Null data returns before Changed, so listeners hear nothing.
        if (data == null || data.IsNull())
            return;
        BreakingPoint bp = new BreakingPoint(data.GetData());
        // Int returns 0 for a missing or unconvertible serverTime, so the offset is only replaced
        // when the server actually sent a time.
        if (bp.ServerTime > 0)
            clockOffset = bp.ServerTime - AcuteUtils.Timestamp;
        // Current is set before scheduling and before Changed, so listeners and the scheduler read
        // the new state.
        Current = bp;
        ScheduleClockReload(bp);
        if (Changed != null)
            Changed();
    }

    /* Reloads once the invasion or the recap is over */
    static void ScheduleClockReload(BreakingPoint bp)
    {
        if (CoroutinesMng.Instance == null)
            return;
        // Any pending end-of-phase reload is stopped first. If the new state is neither invasion
        // nor recap, or has no end time, the old timer is cancelled and nothing replaces it.
        CoroutinesMng.Instance.SecureStop(ref clockReload);
        long end = 0;
        if (bp.State == BreakingPoint.INVASION && bp.Invasion != null)
            end = bp.Invasion.EndsAt;
        else if (bp.State == BreakingPoint.RECAP && bp.Recap != null)
            end = bp.Recap.ShownUntil;
        if (end <= 0)
            return;
        // Waits until one second past the server end, and at least one second. Example: end 1000
        // with ServerNow 995 waits 6 s; an end already passed waits 1 s.
        float wait = Mathf.Max(1f, end - ServerNow + 1);
        CoroutinesMng.Instance.SecureStart(ReloadAfter(wait, null), ref clockReload);
    }

    /* The reload is spread over a random delay of up to 30s */
    public static void OnStateUpdate(string state)
    {
        if (CoroutinesMng.Instance == null)
        {
            // Without a coroutine host, the reload runs at once, with no random delay.
            Load(() => ToastIfCountdown(state));
            return;
        }
        // Stopping the pending reload first collapses a burst of updates into one load, using the
        // latest state string and a fresh delay.
        CoroutinesMng.Instance.SecureStop(ref socketReload);
        CoroutinesMng.Instance.SecureStart(ReloadAfter(UnityEngine.Random.Range(0f, 30f), () => ToastIfCountdown(state)), ref socketReload);
    }

    /* Realtime waits ignore time scale */
    static IEnumerator ReloadAfter(float seconds, Action then)
    {
        yield return new WaitForSecondsRealtime(seconds);
        Load(then);
    }

    /* Toast only if the reloaded state is still counting down */
    static void ToastIfCountdown(string announced)
    {
        BreakingPoint bp = Current;
        // Both the announced state and the reloaded one must be countdown. If the state moved on
        // during the delay, or the load failed and left an older state, no toast is shown.
        if (announced != BreakingPoint.COUNTDOWN || bp == null || bp.State != BreakingPoint.COUNTDOWN) { return;
        }
        if (Toasts.Instance == null) { return;
        }
        // Falls back to the translated generic line when there is no invaders block or its
        // punchline is empty.
        string line = bp.Invaders != null && !string.IsNullOrEmpty(bp.Invaders.Punchline)
            ? bp.Invaders.Punchline : T._("Breaking point!");
        Toasts.Instance.ShowToast(" " + line);
    }

    public static void LoadRanking(Action<BreakingPointRanking> cb)
    {
        // cb receives null on API errors, so callers must handle null; otherwise it receives the
        // parsed ranking.
        API.DoSingleApiCall(new APICall("breakingpoint.ranking", null, (data, errors) =>
        {
            if (errors != null && errors.HasErrors()) { if (cb != null) cb(null);
                return;
            }
            if (cb != null) cb(new BreakingPointRanking(data.GetData()));
        }));
    }

    /* Remaining server time as hh:mm:ss */
    public static string Clock(long serverEnd)
    {
        // Clamped at 0, so past ends show 00:00:00, and hours are not wrapped at 24. Example: 3725
        // s left gives 3725/3600 = 1 h, 125/60 = 2 min and 5 s, shown as 01:02:05.
        long s = Math.Max(0, serverEnd - ServerNow);
        return string.Format("{0:00}:{1:00}:{2:00}", s / 3600, s % 3600 / 60, s % 60);
    }

    /// <summary>
    /// Returns null when the dictionary is null, the key is missing, or the value is not a nested
    /// dictionary.
    /// </summary>
    internal static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v))
            return null;
        return v as Dictionary<string, object>;
    }

    /// <summary>
    /// Returns 0 for a missing or null value, or for one that Convert.ToInt64 rejects, such as a
    /// non-numeric string. Doubles are rounded to even, so 2.5 gives 2.
    /// </summary>
    internal static long Int(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null)
            return 0;
        try { return Convert.ToInt64(v); }
        catch { return 0; }
    }

    internal static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null)
            return "";
        return v.ToString();
    }

    /// <summary>
    /// Accepts real booleans. Any other value is read as a number, nonzero meaning true, so 1 or
    /// "1" gives true; values that cannot convert give false.
    /// </summary>
    internal static bool Bool(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null)
            return false;
        if (v is bool)
            return (bool)v;
        try { return Convert.ToInt64(v) != 0; }
        catch { return false; }
    }

    /// <summary>
    /// Always returns a list, empty when the key is missing or its value is not a list. Null items
    /// are skipped, and each other item is turned into a string and passed through
    /// BradaRio.GenerateLinksWithTag.
    /// </summary>
    internal static List<string> Rewards(Dictionary<string, object> d, string k)
    {
        List<string> result = new List<string>();
        object v;
        if (d != null && d.TryGetValue(k, out v))
        {
            List<object> list = v as List<object>;
            if (list != null)
            {
                foreach (object item in list)
                {
                    if (item != null)
                        result.Add(BradaRio.GenerateLinksWithTag(item.ToString()));
                }
            }
        }
        return result;
    }
}

public class BreakingPoint
{
    public const string HIDDEN = "hidden";
    public const string GAUGE = "gauge";
    public const string GAUGE_FULL = "gaugeFull";
    public const string COUNTDOWN = "countdown";
    public const string INVASION = "invasion";
    public const string RETREAT = "retreat";
    public const string RECAP = "recap";

    public string State;
    public long CycleId;
    public long ServerTime;
    public BPGauge Gauge;
    public BPInvaders Invaders;
    public BPInvasion Invasion;
    public BPRecap Recap;
    public BPRankingSummary Ranking;

    // Any state other than an empty or hidden one
    public bool Visible { get { return !string.IsNullOrEmpty(State) && State != HIDDEN; } }

    /// <summary>
    /// Each nested block stays null when its key is absent, so readers such as ScheduleClockReload
    /// and ToastIfCountdown null-check them.
    /// </summary>
    public BreakingPoint(Dictionary<string, object> d)
    {
        State = BreakingPointMng.Str(d, "state");
        CycleId = BreakingPointMng.Int(d, "cycleId");
        ServerTime = BreakingPointMng.Int(d, "serverTime");
        // The gauge, invasion and recap blocks are read under keys equal to the GAUGE, INVASION
        // and RECAP state constants, so editing those constants also changes the keys parsed here.
        Dictionary<string, object> g = BreakingPointMng.Obj(d, GAUGE);
        if (g != null) Gauge = new BPGauge(g);
        Dictionary<string, object> inv = BreakingPointMng.Obj(d, "invaders");
        if (inv != null) Invaders = new BPInvaders(inv);
        Dictionary<string, object> inn = BreakingPointMng.Obj(d, INVASION);
        if (inn != null) Invasion = new BPInvasion(inn);
        Dictionary<string, object> rec = BreakingPointMng.Obj(d, RECAP);
        if (rec != null) Recap = new BPRecap(rec);
        Dictionary<string, object> rank = BreakingPointMng.Obj(d, "ranking");
        if (rank != null) this.Ranking = new BPRankingSummary(rank);
    }
}

public class BPGauge
{
    public int Percent;
    public int EscalationLevel;
    public int MyPoints;
    public string EscalationText;

    public BPGauge(Dictionary<string, object> d)
    {
        // Int returns a long; the casts here and in the other classes narrow it to int without a
        // range check.
        Percent = (int)BreakingPointMng.Int(d, "percent");
        EscalationLevel = (int)BreakingPointMng.Int(d, "escalationLevel");
        EscalationText = BreakingPointMng.Str(d, "escalationText");
        MyPoints = (int)BreakingPointMng.Int(d, "myPoints");
    }
}

public class BPInvaders
{
    public const string RIOT = "riot";
    public const string ALLIANCE = "alliance";
    public const string VENDETTA = "vendetta";
    public const string OCULUS = "oculus";

    public int ClanId;
    public int AllyClanId;
    public string Archetype;
    public string Punchline;
    public string Place;
    public string Intro;

    public BPInvaders(Dictionary<string, object> d)
    {
        ClanId = (int)BreakingPointMng.Int(d, "clanId");
        AllyClanId = (int)BreakingPointMng.Int(d, "allyClanId");
        Archetype = BreakingPointMng.Str(d, "archetype");
        Punchline = BreakingPointMng.Str(d, "punchline");
        Place = BreakingPointMng.Str(d, "place");
        Intro = BreakingPointMng.Str(d, "intro");
    }
}

public class BPChest
{
    public int OneIn;
    public List<string> RewardsDescription;

    public BPChest(Dictionary<string, object> d)
    {
        OneIn = (int)BreakingPointMng.Int(d, "oneIn");
        RewardsDescription = BreakingPointMng.Rewards(d, "rewardsDescription");
    }
}

public class BPInvasion
{
    public const string LOCK_VISA = "visa";
    public const string LOCK_AUTOMATION_BAN = "automationBan";

    public long StartsAt;
    public long EndsAt;
    public string Rarity;
    public string Difficulty;
    public string EncounterLock;
    public int BotLives;
    public int PlayerLives;
    public int WinsPerPlayer;
    public int MyWins;
    public List<string> RewardsDescription;
    public BPChest Bonus; // null when absent
    public BPChest Jackpot;
    public Player Bot;

    public BPInvasion(Dictionary<string, object> d)
    {
        StartsAt = BreakingPointMng.Int(d, "startsAt");
        EndsAt = BreakingPointMng.Int(d, "endsAt");
        Rarity = BreakingPointMng.Str(d, "rarity");
        Difficulty = BreakingPointMng.Str(d, "difficulty");
        EncounterLock = BreakingPointMng.Str(d, "encounterLock");
        BotLives = (int)BreakingPointMng.Int(d, "botLives");
        PlayerLives = (int)BreakingPointMng.Int(d, "playerLives");
        WinsPerPlayer = (int)BreakingPointMng.Int(d, "winsPerPlayer");
        MyWins = (int)BreakingPointMng.Int(d, "myWins");
        RewardsDescription = BreakingPointMng.Rewards(d, "rewardsDescription");
        Dictionary<string, object> bo = BreakingPointMng.Obj(d, "bonus");
        if (bo != null)
            Bonus = new BPChest(bo);
        Dictionary<string, object> ja = BreakingPointMng.Obj(d, "jackpot");
        if (ja != null)
            Jackpot = new BPChest(ja);
        Dictionary<string, object> b = BreakingPointMng.Obj(d, "bot");
        // The bot block is wrapped in Data and handed to Player to build.
        if (b != null)
            Bot = new Player(new Data(b));
    }
}

public class BPRecap
{
    public long EndedAt;
    public long ShownUntil; // server time; compare with ServerNow

    public int Winners;
    public int BonusChests;
    public int Jackpots;
    public int MyWins;
    public bool HasBonus;
    public string MyBonus;

    public BPRecap(Dictionary<string, object> d)
    {
        EndedAt = BreakingPointMng.Int(d, "endedAt");
        ShownUntil = BreakingPointMng.Int(d, "shownUntil");
        Winners = (int)BreakingPointMng.Int(d, "winners");
        HasBonus = BreakingPointMng.Bool(d, "hasBonus");
        BonusChests = (int)BreakingPointMng.Int(d, "bonusChests");
        Jackpots = (int)BreakingPointMng.Int(d, "jackpots");
        MyWins = (int)BreakingPointMng.Int(d, "myWins");
        MyBonus = BreakingPointMng.Str(d, "myBonus");
    }
}

public class BPRankingSummary
{
    public int Top;
    public int MyRank;
    public int MyPoints;
    public bool IsFinal;
    public bool HasRewards;
    public List<string> RewardsDescription;

    public BPRankingSummary(Dictionary<string, object> d)
    {
        Top = (int)BreakingPointMng.Int(d, "top");
        IsFinal = BreakingPointMng.Bool(d, "isFinal");
        MyRank = (int)BreakingPointMng.Int(d, "myRank");
        MyPoints = (int)BreakingPointMng.Int(d, "myPoints");
        HasRewards = BreakingPointMng.Bool(d, "hasRewards");
        RewardsDescription = BreakingPointMng.Rewards(d, "rewardsDescription");
    }
}

public class BreakingPointRanking
{
    public int MyRank;
    public int MyPoints;
    public bool IsFinal;
    /// <summary>
    /// Initialised here, so Rows is empty rather than null when the payload has no ranking list.
    /// </summary>
    public List<Row> Rows = new List<Row>();

    public struct Row
    {
        public int Rank;
        public int Points;
        public int PlayerId;
        public string Name;
    }

    public BreakingPointRanking(Dictionary<string, object> d)
    {
        MyRank = (int)BreakingPointMng.Int(d, "myRank");
        MyPoints = (int)BreakingPointMng.Int(d, "myPoints");
        IsFinal = BreakingPointMng.Bool(d, "isFinal");
        object lst;
        if (d != null && d.TryGetValue("ranking", out lst))
        {
            List<object> list = lst as List<object>;
            if (list != null)
            {
                foreach (object item in list)
                {
                    // Entries that are not dictionaries are skipped.
                    Dictionary<string, object> r = item as Dictionary<string, object>;
                    if (r == null)
                        continue;
                    // A row without a player block is still added, with PlayerId 0 and Name "",
                    // because Int and Str accept a null dictionary.
                    Dictionary<string, object> p = BreakingPointMng.Obj(r, "player");
                    Rows.Add(new Row()
                    {
                        Rank = (int)BreakingPointMng.Int(r, "rank"),
                        Points = (int)BreakingPointMng.Int(r, "points"),
                        PlayerId = (int)BreakingPointMng.Int(p, "id"),
                        Name = BreakingPointMng.Str(p, "name")
                    });
                }
            }
        }
    }
}
