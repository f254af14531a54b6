/*
 * Holds one rift stage read from server data. SetData passes each key to SetSpecificData, which
 * keeps the stage kind, environment and weather as raw values and builds the nested variable sets.
 * The getters turn those raw values into RiftConfig enums on each call, with a fallback value for
 * each.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A station of the rift map: its kind, place, weather and rules.
/// </summary>
public class RiftStage : ServerObject
{
    /// <summary>
    /// Raw server value, parsed only when read through GetStageType.
    /// </summary>
    private object type;
    private object environment;
    private object weather;
    private int weatherIntensity;
    private int difficultyIntensity;
    private int stageNumber;
    private int instabilityPercentage;
    private List<RiftStageVariableSet> stageVariablesSets = new List<RiftStageVariableSet>();

    public int StageNumber { get { return stageNumber; } }
    public int InstabilityPercentage { get { return instabilityPercentage; } }
    public List<RiftStageVariableSet> StageVariablesSets { get { return stageVariablesSets; } }

    public RiftStage(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        // Each entry of stageVariablesSets becomes a RiftStageVariableSet, which builds its own
        // RiftStageVariable list. A value that isn't a list keeps the current set list.
        if (key.Equals("type", StringComparison.OrdinalIgnoreCase)) type = value;
        else if (key.Equals("environment", StringComparison.OrdinalIgnoreCase)) environment = value;
        else if (key.Equals("weather", StringComparison.OrdinalIgnoreCase)) weather = value;
        else if (key.Equals("stageVariablesSets", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            stageVariablesSets = ((List<object>)value).ConvertAll(o => new RiftStageVariableSet(new Data(o)));
        // Reached for every key, the handled ones included, so the base class still sees them.
        base.SetSpecificData(key, value);
    }

    /// <summary>The server sends these as names or numbers.</summary>
    public RiftConfig.STAGE GetStageType() { return RiftConfig.Parse(type, RiftConfig.STAGE.RiftUnknownStage); }
    public RiftConfig.ENVIRONMENT GetEnvironment() { return RiftConfig.Parse(environment, RiftConfig.ENVIRONMENT.NONE); }
    public RiftConfig.WEATHER GetWeather() { return RiftConfig.Parse(weather, RiftConfig.WEATHER.UNKNOWN); }
    public int GetWeatherIntensity() { return weatherIntensity; }
    public int GetDifficultyIntensity() { return difficultyIntensity; }
}
