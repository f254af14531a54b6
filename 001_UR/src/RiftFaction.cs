/*
 * Holds a faction read from server data. SetSpecificData turns a "bonuses" list into
 * RiftFactionBonus objects, each built from its own Data. When the key is missing or is not a
 * list, bonuses stays empty.
 */
using System;
using System.Collections.Generic;

public class RiftFaction : ServerObject
{
    private int id;
    private string description;
    private List<RiftFactionBonus> bonuses = new List<RiftFactionBonus>();

    public int ID { get { return id; } }
    public string Description { get { return description; } }
    public List<RiftFactionBonus> Bonuses { get { return bonuses; } }

    public RiftFaction(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("bonuses", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            bonuses = ((List<object>)value).ConvertAll(o => new RiftFactionBonus(new Data(o)));
        base.SetSpecificData(key, value);
    }
}
