using System;
using System.Collections.Generic;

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
    private List<int> positionsApplied = new List<int>();

    public int ID { get { return id; } }
    public int Position { get { return position; } }
    public int Value { get { return value; } }
    public int PrismaticValue { get { return prismaticValue; } }
    public int Rarity { get { return rarity; } }
    public bool Targetable { get { return targetable; } }
    /// <summary>The board positions the perk was used on.</summary>
    public List<int> PositionsApplied { get { return positionsApplied; } }

    public RiftPerk(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("positionsApplied", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            positionsApplied = ((List<object>)value).ConvertAll(o => Convert.ToInt32(o));
        base.SetSpecificData(key, value);
    }
}
