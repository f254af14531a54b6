using System;
using System.Collections.Generic;

/// <summary>
/// A skill of the rift skill tree; the first skill carries the whole tree in its "skills".
/// </summary>
public class RiftSkill : ServerObject
{
    private static readonly Dictionary<int, RiftSkill> byID = new Dictionary<int, RiftSkill>();

    private int id;
    private int idParent;
    private string title;
    private string description;
    private List<RiftSkill> skills = new List<RiftSkill>();

    public int ID { get { return id; } }
    public int ParentID { get { return idParent; } }
    public string Title { get { return title; } }
    public string Description { get { return description; } }
    public List<RiftSkill> Skills { get { return skills; } }

    public RiftSkill(Data data)
    {
        SetData(data);
        byID[id] = this;
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("skills", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            skills = ((List<object>)value).ConvertAll(o => new RiftSkill(new Data(o)));
        base.SetSpecificData(key, value);
    }

    /// <summary>A skill already received from the server, or null.</summary>
    public static RiftSkill Get(int skillID)
    {
        RiftSkill s;
        return byID.TryGetValue(skillID, out s) ? s : null;
    }
}
