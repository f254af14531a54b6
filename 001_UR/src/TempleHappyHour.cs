/*
 * Parses a temple's shared-jackpot status from server Data into plain public fields: a state
 * string, a gauge block, an open happy-hour block with tiers, tickets and draw times, a recap
 * block and a list of past draws with winners. Every read goes through small helpers, so a missing
 * or null key yields 0, an empty string, null or an empty list, and an object or list key of the
 * wrong shape is treated as absent. The constructor records the gap between server and local clock
 * so Now can drive countdowns in server time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Shared-jackpot state of a temple, as sent by the server.
// States: hidden / gauge / open / recap.
public class TempleHappyHour
{
    // Status values
    public const string HIDDEN = "hidden";
    public const string GAUGE = "gauge";
    public const string GAUGE_FULL = "gaugeFull";
    public const string OPEN = "open";
    public const string RECAP = "recap";

    public long ServerTime = 0L; // server epoch (seconds)
    public long ClockOffset = 0L; // serverTime - local time => "now" = AcuteUtils.Timestamp + ClockOffset

    // --- Gauge (when nothing is open) ---
    public int GaugePercent = 0;
    public int MyContribution = 0;
    public int SpinsPerPlayerDay = 0;

    // --- Happy hour (open / recap) ---
    public string FormatName = "";
    public string FormatDescription = "";
    public long OpensAt = 0L;
    public long EndsAt = 0L;
    public List<long> DrawTimes = new List<long>();
    public List<Tier> Tiers = new List<Tier>();
    public int Players = 0;
    public int TicketsInPlay = 0;
    public int MyTickets = 0;
    public int TicketsMax = 0;
    public int TicketSpins = 0;
    public int NextTicketToday = 0;
    public long TodayEndsAt = 0L;
    public long NextTicketWager = 0L;
    public bool NextTicketTomorrow = false;
    public float MyChance = 0f;

    // --- Recap ---
    public string RecapFormatName = "";
    public long RecapShownUntil = 0L;
    public List<Draw> Draws = new List<Draw>();

    /// <summary>
    /// Any state other than the four named ones, including an unknown value, counts as hidden.
    /// </summary>
    public bool IsHidden { get { return State != GAUGE && State != GAUGE_FULL && State != OPEN && State != RECAP; } }
    /// <summary>
    /// GAUGE_FULL also counts as a gauge state.
    /// </summary>
    public bool IsGauge { get { return State == GAUGE || State == GAUGE_FULL; } }

    // Server-synced "now" (seconds), for the countdowns
    public long Now { get { return AcuteUtils.Timestamp + ClockOffset; } }

    public string State = HIDDEN;

    public class Tier
    {
        public string Id = "";
        public string Name = "";
        public int ChestCount = 0;
        public List<string> Description = new List<string>();
    }

    public class Winner
    {
        public int PlayerId = 0;
        public string TierName = "";
        public string Name = "";
    }

    public class Draw
    {
        public int Number = 0;
        public long DrawnAt = 0L;
        public Tier MyChest = null;
        public List<Winner> Winners = new List<Winner>();
    }

    public TempleHappyHour() { } // default = hidden

    public TempleHappyHour(Data d)
    {
        State = Str(d, "state", HIDDEN);
        ServerTime = Long(d, "serverTime");
        // E.g. serverTime 1000 with local Timestamp 990 gives an offset of 10, so Now adds 10 to
        // local time; a missing or zero serverTime leaves the offset at 0 and Now is plain local
        // time.
        ClockOffset = (ServerTime > 0L) ? (ServerTime - AcuteUtils.Timestamp) : 0L;
        // The gauge block is looked up under the same string as the GAUGE state constant.
        Data gauge = Obj(d, GAUGE);
        if (gauge != null)
        {
            GaugePercent = (int)Long(gauge, "percent");
            MyContribution = (int)Long(gauge, "myContribution");
            SpinsPerPlayerDay = (int)Long(gauge, "spinsPerPlayerDay");
        }

        Data hh = Obj(d, "happyHour");
        if (hh != null)
        {
            FormatName = Str(hh, "formatName", "");
            FormatDescription = Str(hh, "formatDescription", "");
            OpensAt = Long(hh, "opensAt");
            EndsAt = Long(hh, "endsAt");

            // Each draw time is converted on its own; a null element becomes 0.
            foreach (object t in Arr(hh, "drawTimes"))
                DrawTimes.Add(ToLong(t));
            foreach (object tier in Arr(hh, "tiers"))
                Tiers.Add(ParseTier(new Data(tier), "tier"));

            Players = (int)Long(hh, "players");
            TicketsInPlay = (int)Long(hh, "ticketsInPlay");
            MyTickets = (int)Long(hh, "myTickets");
            TicketsMax = (int)Long(hh, "ticketsMax");
            TicketSpins = (int)Long(hh, "ticketSpins");
            TodayEndsAt = Long(hh, "todayEndsAt");
            NextTicketToday = (int)Long(hh, "nextTicketToday");
            // True only when the value is an actual boolean true; a string or number gives false.
            NextTicketTomorrow = (Raw(hh, "nextTicketTomorrow") is bool && (bool)Raw(hh, "nextTicketTomorrow"));
            NextTicketWager = Long(hh, "nextTicketWager");
            // Convert.ToSingle accepts any numeric type; a missing or null value leaves 0.
            MyChance = hh.Exist("myChance") && hh.Get("myChance") != null ? Convert.ToSingle(hh.Get("myChance")) : 0f;
        }

        // The recap block is looked up under the same string as the RECAP constant.
        Data recap = Obj(d, RECAP);
        if (recap != null)
        {
            RecapFormatName = Str(recap, "formatName", "");
            RecapShownUntil = Long(recap, "shownUntil");
        }

        // Draws are read from the top level, not from the recap block, so they are parsed whatever
        // the state.
        foreach (object dr in Arr(d, "draws"))
        {
            Data rd = new Data(dr);
            Draw draw = new Draw
            {
                Number = (int)Long(rd, "drawNumber"),
                DrawnAt = Long(rd, "drawnAt")
            };
            foreach (object w in Arr(rd, "winners"))
            {
                Data wd = new Data(w);
                // A winner without a player object keeps PlayerId 0 and an empty name.
                Winner winner = new Winner { TierName = Str(wd, "tierName", "") };
                Data p = Obj(wd, "player");
                if (p != null)
                {
                    winner.PlayerId = (int)Long(p, "id");
                    winner.Name = Str(p, "name", "");
                }
                draw.Winners.Add(winner);
            }
            Data mc = Obj(rd, "myChest");
            if (mc != null)
                draw.MyChest = ParseTier(mc, "tier");
            Draws.Add(draw);
        }
    }

    /// <summary>
    /// idKey names the key holding the tier id; null description entries are skipped and the rest
    /// pass through BradaRio.GenerateLinksWithTag.
    /// </summary>
    private static Tier ParseTier(Data t, string idKey)
    {
        Tier tier = new Tier
        {
            Id = Str(t, idKey, ""),
            Name = Str(t, "tierName", ""),
            ChestCount = (int)Long(t, "chestCount")
        };
        foreach (object o in Arr(t, "descriptionData"))
        {
            if (o != null)
                tier.Description.Add(BradaRio.GenerateLinksWithTag(o.ToString()));
        }
        return tier;
    }

    // Returns null if key missing or null.
    private static object Raw(Data d, string k) { return (d != null && d.Exist(k)) ? d.Get(k) : null; }
    /// <summary>
    /// Convert.ToInt64 rounds floating values, e.g. 7.6 becomes 8.
    /// </summary>
    private static long ToLong(object o) { return (o == null) ? 0L : Convert.ToInt64(o); } // for values already pulled off a list
    private static long Long(Data d, string k) { return ToLong(Raw(d, k)); }
    private static string Str(Data d, string k, string def) { object o = Raw(d, k); return (o == null) ? def : o.ToString(); }
    /// <summary>
    /// Only a Dictionary&lt;string, object&gt; counts as an object; any other shape returns null.
    /// </summary>
    private static Data Obj(Data d, string k) { object o = Raw(d, k); return (o is Dictionary<string, object>) ? new Data(o) : null; }
    /// <summary>
    /// Never returns null, so callers can loop over the result directly.
    /// </summary>
    private static List<object> Arr(Data d, string k) { return (Raw(d, k) as List<object>) ?? new List<object>(); }
}
