/// <summary>
/// A perk offered or used in the rift; its ID is a RiftConfig.PERK_TYPE.
/// </summary>
public class RiftPerk : ServerObject
{
    private int id;
    private int position;
    private int value;
    private int prismaticValue;
    private int rarity;
    private bool targetable;

    public int ID { get { return id; } }
    public int Position { get { return position; } }
    public int Value { get { return value; } }
    public int PrismaticValue { get { return prismaticValue; } }
    public int Rarity { get { return rarity; } }
    public bool Targetable { get { return targetable; } }

    public RiftPerk(Data data)
    {
        SetData(data);
    }
}
