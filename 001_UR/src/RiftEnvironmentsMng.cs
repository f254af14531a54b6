/*
 * Picks the rift environment entry a stage uses from a serialized RiftEnvironmentsDB, then loads
 * that entry's prefab from Resources. GetEnvironment sends VARIABLE stages to a match on the
 * stage's environment type. Every other stage type is matched on stage type, with SHIELD_FACTORY
 * entries as the fallback pool. Both picks index their matches by StageNumber modulo the match
 * count, so a given stage number lands on the same entry while the database is unchanged.
 * GetEnvironmentPrefab turns the chosen entry into a Resources path.
 */
using System.Collections.Generic;
using UnityEngine;

public class RiftEnvironmentsMng : MonoBehaviour
{
    [SerializeField]
    private RiftEnvironmentsDB riftEnvironmentsDB;

    public static RiftEnvironmentsMng Instance;

    /// <summary>
    /// Instance is assigned both here and in Awake, so the most recently constructed or awakened
    /// component is the one reachable through it.
    /// </summary>
    public RiftEnvironmentsMng()
    {
        Instance = this;
    }

    private void Awake()
    {
        Instance = this;
    }

    public RiftEnvironmentsDB.RiftEnvironment GetEnvironment(RiftStage stage)
    {
        // Without a stage, a database or its list, the default value of RiftEnvironment comes back
        // instead of a lookup.
        if (stage == null || riftEnvironmentsDB == null || riftEnvironmentsDB.RiftEnvironments == null)
        {
            return default(RiftEnvironmentsDB.RiftEnvironment);
        }

        if (stage.GetStageType() == RiftConfig.STAGE.VARIABLE)
        {
            return GetEnvironmentVariation(stage);
        }
        else
        {
            return GetStageVariation(stage);
        }
    }

    public GameObject GetEnvironmentPrefab(RiftEnvironmentsDB.RiftEnvironment env)
    {
        // Entries with a null or empty prefab name give null without touching Resources;
        // Resources.Load also gives null when nothing exists at the built path.
        if (string.IsNullOrEmpty(env.EnvironmentPrefabName))
        {
            return null;
        }

        string prefabPath;
        // VARIABLE entries sit one folder deeper, named by the environment type's number and name:
        // type value 3 named X with prefab P gives Rift/Environments/VARIABLE/3_X/P, while other
        // stages use Rift/Environments/<StageType>/P.
        if (env.StageType == RiftConfig.STAGE.VARIABLE)
        {
            prefabPath = "Rift/Environments/" + env.StageType.ToString() + "/" + ((int)env.EnvironmentType).ToString() + "_" + env.EnvironmentType.ToString() + "/" + env.EnvironmentPrefabName;
        }
        else
        {
            prefabPath = "Rift/Environments/" + env.StageType.ToString() + "/" + env.EnvironmentPrefabName;
        }

        return Resources.Load<GameObject>(prefabPath);
    }

    private RiftEnvironmentsDB.RiftEnvironment GetStageVariation(RiftStage stage)
    {
        List<RiftEnvironmentsDB.RiftEnvironment> environments = new List<RiftEnvironmentsDB.RiftEnvironment>();
        foreach (RiftEnvironmentsDB.RiftEnvironment riftEnvironment in riftEnvironmentsDB.RiftEnvironments)
        {
            if (riftEnvironment.StageType.Equals(stage.GetStageType()))
            {
                environments.Add(riftEnvironment);
            }
        }
        // When no entry shares the stage's type, SHIELD_FACTORY entries become the pool.
        if (environments.Count == 0)
        {
            foreach (RiftEnvironmentsDB.RiftEnvironment riftEnvironment in riftEnvironmentsDB.RiftEnvironments)
            {
                if (riftEnvironment.StageType == RiftConfig.STAGE.SHIELD_FACTORY)
                {
                    environments.Add(riftEnvironment);
                }
            }
        }
        // StageNumber 7 with 3 entries in the pool picks index 7 % 3 = 1; the pool must hold at
        // least one entry at this point.
        return environments[stage.StageNumber % environments.Count];
    }

    private RiftEnvironmentsDB.RiftEnvironment GetEnvironmentVariation(RiftStage stage)
    {
        List<RiftEnvironmentsDB.RiftEnvironment> environments = new List<RiftEnvironmentsDB.RiftEnvironment>();
        foreach (RiftEnvironmentsDB.RiftEnvironment riftEnvironment in riftEnvironmentsDB.RiftEnvironments)
        {
            if (riftEnvironment.StageType == RiftConfig.STAGE.VARIABLE)
            {
                if (riftEnvironment.EnvironmentType.Equals(stage.GetEnvironment()))
                {
                    environments.Add(riftEnvironment);
                }
            }
        }
        // Same modulo rule over VARIABLE entries whose EnvironmentType equals
        // stage.GetEnvironment(), with no fallback pool, so at least one such entry is required.
        return environments[stage.StageNumber % environments.Count];
    }
}
