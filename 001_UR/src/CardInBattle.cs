using System;

/// <summary>
/// A card in a battle's hand: the card with what happened to it in the battle. RoundPlayed is the
/// 0-based round it was played in, -1 while it is in the hand.
/// </summary>
public class CardInBattle : Card
{
    private int inBattleID;
    private int level;
    private string state = "";
    private int serial;
    private int posInBattle;
    private int roundPlayed = -1;
    private int pillzUsed;
    private bool fury;
    private bool roundWon;
    private int roundPower;
    private int roundDamage;
    private int roundAttack;
    private bool isPlayerCard;
    private int infiltratedClanID = -1;
    private int mockCharacterID = -1;
    private Ability ability;
    private Ability bonus;
    private Clan mockClan;

    public int InBattleID { get { return inBattleID; } }
    public int Level { get { return level; } }
    public string State { get { return state; } }
    public int Serial { get { return serial; } }
    public int PosInBattle { get { return posInBattle; } }
    public int RoundPlayed { get { return roundPlayed; } }
    public int PillzUsed { get { return pillzUsed; } }
    public bool IsFury { get { return fury; } }
    public bool RoundWon { get { return roundWon; } }
    public int RoundPower { get { return roundPower; } }
    public int RoundDamage { get { return roundDamage; } }
    public int RoundAttack { get { return roundAttack; } }
    public bool IsPlayerCard { get { return isPlayerCard; } }
    public int InfiltratedClanID { get { return infiltratedClanID; } }
    public int MockCharacterID { get { return mockCharacterID; } }
    public Ability Ability { get { return ability ?? (ability = new Ability(new Data(null), false)); } }
    public Ability Bonus { get { return bonus ?? (bonus = new Ability(new Data(null), true)); } }
    public CardInBattle Card { get { return this; } }
    /// <summary>
    /// A mock shows the card under another clan; setting null gives the card its own clan back.
    /// </summary>
    public new Clan Clan { get { return mockClan ?? base.Clan; } set { mockClan = value; } }
    /// <summary>
    /// Set when a reply turns the card into another character (same InBattleID); the scene swaps
    /// its face and clears it.
    /// </summary>
    public bool HasChangedID { get; set; }

    public CardInBattle(Data data) : base(data) { }

    /// <summary>The card at the level it fights with.</summary>
    public override CardEvo GetEvo()
    {
        return GetEvo(level);
    }

    public override void SetData(Data data)
    {
        int oldID = ID;
        base.SetData(data);
        if (oldID != 0 && oldID != ID) HasChangedID = true;
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("ability", StringComparison.OrdinalIgnoreCase)) {
            ability = new Ability(new Data(value), false);
        } else if (key.Equals("bonus", StringComparison.OrdinalIgnoreCase)) {
            bonus = new Ability(new Data(value), true);
        }

        base.SetSpecificData(key, value);
    }
}
