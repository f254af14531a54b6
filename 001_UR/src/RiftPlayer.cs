/*
 * Holds the player's rift profile from server data. The two ID lists are converted from
 * List<object> in SetSpecificData, each element through Convert.ToInt32, and every key still
 * reaches the base handler.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The player's rift profile: skill points, unlocked skills and achievements, playable characters.
/// </summary>
public class RiftPlayer : ServerObject
{
    private int availableSkillPoints;
    private int nbPlayableCharacters;
    private int minPlayableCharacters;
    private int currentLevelXP;
    private int nextLevelXP;
    /// <summary>
    /// Both lists start empty, so an answer without these keys leaves empty lists rather than null.
    /// </summary>
    private List<int> unlockedSkillsIDs = new List<int>();
    private List<int> unlockedAchievementsIDs = new List<int>();

    public int AvailableSkillPoints { get { return availableSkillPoints; } }
    public int NbPlayableCharacters { get { return nbPlayableCharacters; } }
    public int MinPlayableCharacters { get { return minPlayableCharacters; } }
    /// <summary>Experience in the current skill level, out of NextLevelXP.</summary>
    public int CurrentLevelXP { get { return currentLevelXP; } }
    public int NextLevelXP { get { return nextLevelXP; } }
    /// <summary>
    /// True only when the count is strictly below the minimum. For example, 5 playable of a minimum
    /// of 5 gives false, and 4 of 5 gives true.
    /// </summary>
    public bool LacksPlayableCharacters { get { return nbPlayableCharacters < minPlayableCharacters; } }
    public List<int> UnlockedSkillsIDs { get { return unlockedSkillsIDs; } }
    public List<int> UnlockedAchievementsIDs { get { return unlockedAchievementsIDs; } }

    public RiftPlayer(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("unlockedSkillsIDs", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            unlockedSkillsIDs = ((List<object>)value).ConvertAll(o => Convert.ToInt32(o));
        else if (key.Equals("unlockedAchievementsIDs", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            unlockedAchievementsIDs = ((List<object>)value).ConvertAll(o => Convert.ToInt32(o));
        // Runs after the list conversion for every key, including the two handled above.
        base.SetSpecificData(key, value);
    }
}
