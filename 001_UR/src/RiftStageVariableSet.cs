/*
 * Groups the stage rules of one set. SetData routes the stageVariables key here, and each entry of
 * that list becomes a RiftStageVariable.
 */
using System;
using System.Collections.Generic;

public class RiftStageVariableSet : ServerObject
{
    private List<RiftStageVariable> stageVariables = new List<RiftStageVariable>();

    public List<RiftStageVariable> StageVariables { get { return stageVariables; } }

    public RiftStageVariableSet(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        // A value that isn't a list keeps the current list.
        if (key.Equals("stageVariables", StringComparison.OrdinalIgnoreCase) && value is List<object>)
            stageVariables = ((List<object>)value).ConvertAll(o => new RiftStageVariable(new Data(o)));
        base.SetSpecificData(key, value);
    }
}
