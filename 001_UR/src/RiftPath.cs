/*
 * Builds a tree of map roads from server data. SetSpecificData turns the stage, rewards,
 * riftPlayer and paths keys into objects, and builds the child roads recursively as further
 * RiftPath nodes. Every key is then also passed on to the base handler.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A road of the rift map to a stage, and the roads that follow it.
/// </summary>
public class RiftPath : ServerObject
{
    private int position;
    private int rarity;
    private bool isPrismatic;
    private string title;
    private string discoveredBy;
    private int doneAchievementID;
    /// <summary>
    /// Stays null when the move's data has no riftPlayer key.
    /// </summary>
    private Data riftPlayerData;
    private RiftStage stage;
    /// <summary>
    /// Stays null when the data has no rewards list, unlike paths, which starts empty.
    /// </summary>
    private List<Reward> rewards;
    private List<RiftPath> paths = new List<RiftPath>();

    public int Position { get { return position; } }
    public int Rarity { get { return rarity; } }
    public bool IsPrismatic { get { return isPrismatic; } }
    public string Title { get { return title; } }
    public string DiscoveredBy { get { return discoveredBy; } }
    /// <summary>The achievement this move completed, 0 for none.</summary>
    public int DoneAchievementID { get { return doneAchievementID; } }
    /// <summary>The rift player after this move (its experience), for RiftPlayer.SetData.</summary>
    public Data RiftPlayerData { get { return riftPlayerData; } }
    public RiftStage Stage { get { return stage; } }
    public List<Reward> Rewards { get { return rewards; } }
    public List<RiftPath> Paths { get { return paths; } }

    public RiftPath(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("stage", StringComparison.OrdinalIgnoreCase)) stage = new RiftStage(new Data(value));
        else if (key.Equals("rewards", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            rewards = ((List<object>)value).ConvertAll(o => new Reward(new Data(o)));
        else if (key.Equals("riftPlayer", StringComparison.OrdinalIgnoreCase)) riftPlayerData = new Data(value);
        else if (key.Equals("paths", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            paths = ((List<object>)value).ConvertAll(o => new RiftPath(new Data(o)));
        // This runs for every key, including the four handled above, after their own conversion.
        base.SetSpecificData(key, value);
    }
}
