using System;

/// <summary>
/// A faction bonus that works from Count cards of the faction in the hand.
/// </summary>
public class RiftFactionBonus : ServerObject
{
    private int count;
    private RiftBonus bonus;

    public int Count { get { return count; } }
    public RiftBonus Bonus { get { return bonus; } }

    public RiftFactionBonus(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("bonus", StringComparison.OrdinalIgnoreCase)) bonus = new RiftBonus(new Data(value));
        base.SetSpecificData(key, value);
    }
}
