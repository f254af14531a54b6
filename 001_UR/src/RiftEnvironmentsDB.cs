using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The rift sceneries, set up as an asset: for each stage type (and, for variable stages, each
/// environment) the prefab under Resources/Rift/Environments and the name shown on the map.
/// </summary>
[CreateAssetMenu(fileName = "RiftEnvironmentsDB", menuName = "DB/RiftEnvironmentsDB")]
public class RiftEnvironmentsDB : ScriptableObject
{
	[Serializable]
	public struct RiftEnvironment
	{
		public RiftConfig.STAGE StageType;
		public RiftConfig.ENVIRONMENT EnvironmentType;
		public string EnvironmentPrefabName;
		public string EnvironmentDisplayName;
	}

	[SerializeField]
	private List<RiftEnvironment> riftEnvironments = new List<RiftEnvironment>();

	public List<RiftEnvironment> RiftEnvironments { get { return riftEnvironments; } }
}
