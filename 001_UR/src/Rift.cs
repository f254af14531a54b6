/*
 * Holds the player's current rift run as read from a Data object. The constructor hands the data
 * to SetData, and SetSpecificData turns nested values into RiftStage, RiftPath, RiftHand,
 * RiftPerk, RiftBonus and RiftCard objects and the winrates into ints, then passes each key to the
 * base. Each key replaces only its own field. Step and LastOpponentPerk are the only members that
 * callers can also set.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The player's current rift run as the server sends it; RiftMng keeps one object and updates it.
/// </summary>
public class Rift : ServerObject
{
    private int id;
    /// <summary>
    /// Kept as the raw value sent and parsed each time Step is read.
    /// </summary>
    private object step;
    private int dateCreation;
    private long timeExpiration;
    private bool prismaticMode;
    private bool isTutorial;
    private int playerLives;
    private int playerMaxLives;
    private int playerShield;
    private int opponentLives;
    private int opponentMaxLives;
    private int opponentShield;
    private int fightsCount;
    private int victoriesCount;
    private int defeatsCount;
    private int picksLeftCount;
    private int rewardsCount;
    private int restHeal;
    private int generatedShields;
    private int addedPower;
    private RiftStage stage;
    private RiftPath firstMapPath;
    private RiftHand playerHand;
    private RiftHand opponentHand;
    private RiftPerk lastOpponentPerk;
    private RiftBonus playerLeaderBonusGlobalAbility;
    /// <summary>
    /// The three lists start empty. When their keys arrive as lists, they are replaced rather than
    /// appended to.
    /// </summary>
    private List<int> winrates = new List<int>();
    private List<RiftCard> picks = new List<RiftCard>();
    private List<RiftPerk> perks = new List<RiftPerk>();

    public int ID { get { return id; } }
    /// <summary>
    /// Reading passes STEP.NONE to RiftConfig.Parse as the fallback. The setter stores the boxed
    /// enum, which the next read hands back to Parse.
    /// </summary>
    public RiftConfig.STEP Step { get { return RiftConfig.Parse(step, RiftConfig.STEP.NONE); } set { step = value; } }
    public int DateCreation { get { return dateCreation; } }
    public long TimeExpiration { get { return timeExpiration; } }
    public bool PrismaticMode { get { return prismaticMode; } }
    public bool IsTutorial { get { return isTutorial; } }
    public int PlayerLives { get { return playerLives; } }
    public int PlayerMaxLives { get { return playerMaxLives; } }
    public int PlayerShield { get { return playerShield; } }
    public int OpponentLives { get { return opponentLives; } }
    public int OpponentMaxLives { get { return opponentMaxLives; } }
    public int OpponentShield { get { return opponentShield; } }
    public int FightsCount { get { return fightsCount; } }
    public int VictoriesCount { get { return victoriesCount; } }
    public int DefeatsCount { get { return defeatsCount; } }
    public int PicksLeftCount { get { return picksLeftCount; } }
    public int RewardsCount { get { return rewardsCount; } }
    public int RestHeal { get { return restHeal; } }
    public int GeneratedShields { get { return generatedShields; } }
    public int AddedPower { get { return addedPower; } }
    public RiftStage Stage { get { return stage; } }
    public RiftPath FirstMapPath { get { return firstMapPath; } }
    public RiftHand PlayerHand { get { return playerHand; } }
    public RiftHand OpponentHand { get { return opponentHand; } }
    public RiftPerk LastOpponentPerk { get { return lastOpponentPerk; } set { lastOpponentPerk = value; } }
    /// <summary>The cards offered at a pick step.</summary>
    public List<RiftCard> Picks { get { return picks; } }
    /// <summary>The perks offered at a perk step.</summary>
    public List<RiftPerk> Perks { get { return perks; } }
    public RiftBonus PlayerLeaderBonusGlobalAbility { get { return playerLeaderBonusGlobalAbility; } }
    /// <summary>The player's chance to win each lane, in percent; below 0 when the weather hides it.</summary>
    public List<int> Winrates { get { return winrates; } }

    public Rift(Data data)
    {
        SetData(data);
    }

    /// <summary>
    /// Stage, firstMapPath, lastOpponentPerk and the leader bonus become null on a null value,
    /// while both hands always get a new RiftHand, even from null. Picks, perks and winrates change
    /// only when the value is a List&lt;object&gt;, so any other shape keeps the old list. Keys
    /// match regardless of case.
    /// </summary>
    protected override void SetSpecificData(string key, object value)
    {
        // Built before any key is tested, so every key, including one with a null value, creates
        // one Data wrapper even when no branch uses it.
        Data d = new Data(value);
        if (key.Equals("step", StringComparison.OrdinalIgnoreCase)) step = value;
        else if (key.Equals("stage", StringComparison.OrdinalIgnoreCase)) stage = value == null ? null : new RiftStage(d);
        else if (key.Equals("firstMapPath", StringComparison.OrdinalIgnoreCase)) firstMapPath = value == null ? null : new RiftPath(d);
        else if (key.Equals("playerHand", StringComparison.OrdinalIgnoreCase)) playerHand = new RiftHand(d);
        else if (key.Equals("opponentHand", StringComparison.OrdinalIgnoreCase)) opponentHand = new RiftHand(d);
        else if (key.Equals("lastOpponentPerk", StringComparison.OrdinalIgnoreCase)) lastOpponentPerk = value == null ? null : new RiftPerk(d);
        else if (key.Equals("picks", StringComparison.OrdinalIgnoreCase) && value is List<object>) picks = ((List<object>)value).ConvertAll(o => new RiftCard(new Data(o)));
        else if (key.Equals("perks", StringComparison.OrdinalIgnoreCase) && value is List<object>) perks = ((List<object>)value).ConvertAll(o => new RiftPerk(new Data(o)));
        else if (key.Equals("winrates", StringComparison.OrdinalIgnoreCase) && value is List<object>) winrates = ((List<object>)value).ConvertAll(o => Convert.ToInt32(o));
        else if (key.Equals("playerLeaderBonusGlobalAbility", StringComparison.OrdinalIgnoreCase)) playerLeaderBonusGlobalAbility = value == null ? null : new RiftBonus(d);
        // Runs for every key, including those handled above.
        base.SetSpecificData(key, value);
    }
}
