/// <summary>
/// A card of a rift hand or pick: a character with its place, stars and power in the run.
/// </summary>
public class RiftCard : ServerObject
{
    private int id;
    private int idCharacter;
    private string name;
    private int idFaction;
    private int position;
    private int level;
    private int minLevel;
    private int maxLevel;
    private int levelWithoutStageMalus = -1;
    private int power;
    private int rarity;
    private string state = "";
    private bool isLeader;
    private bool isOculus;
    private bool isMeteora;
    private bool pickable = true;

    public int ID { get { return id; } }
    public int CharacterID { get { return idCharacter; } }
    public string Name { get { return name; } }
    public int FactionID { get { return idFaction; } }
    public int Position { get { return position; } }
    public int Level { get { return level; } }
    public int MinLevel { get { return minLevel; } }
    public int MaxLevel { get { return maxLevel; } }
    public int LevelWithoutStageMalus { get { return levelWithoutStageMalus; } }
    public bool HasLevelWithoutStageMalus { get { return levelWithoutStageMalus >= 0; } }
    public int Power { get { return power; } }
    public RarityConfig.RARITIES Rarity { get { return (RarityConfig.RARITIES)rarity; } }
    /// <summary>"" for a normal card, "p" prismatic, "m1".."m3" meteora states.</summary>
    public string State { get { return state; } }
    public bool IsLeader { get { return isLeader; } }
    public bool IsOculus { get { return isOculus; } }
    public bool IsMeteora { get { return isMeteora; } }
    public bool Pickable { get { return pickable; } }

    public RiftCard(Data data)
    {
        SetData(data);
    }

    /// <summary>
    /// A collection card shown as a rift card (info card): its character at this level and state.
    /// </summary>
    public RiftCard(Card card, int level, string state)
    {
        idCharacter = card.ID;
        name = card.Name;
        idFaction = card.FactionID;
        this.level = level;
        minLevel = card.LevelMin;
        maxLevel = card.LevelMax;
        rarity = (int)card.Rarity;
        this.state = state ?? "";
        isLeader = card.IsLeader;
        isOculus = card.IsOculus;
        isMeteora = card.IsMeteora;
        CardEvo evo = card.GetEvo(level);
        power = evo != null ? evo.Power : 0;
        pickable = false;
    }
}
