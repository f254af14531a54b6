/*
 * Holds the chances of a pack or chest, filled from the server payload through the inherited
 * SetData; the getters only expose them, and HasDropRates tells whether any chance was given at
 * all.
 */
using System;

/// <summary>
/// The chances, in percent, of each rarity and special edition in a pack or a chest.
/// </summary>
public class DropRates : ServerObject {
	private float commonDropRate;
	private float uncommonDropRate;
	private float rareDropRate;
	private float ldDropRate;
	private float collectorDropRate;
	private float prismaticDropRate;
	private float leaderDropRate;
	private float oculusDropRate;

	public float CommonDropRate { get { return commonDropRate; } }
	public float UncommonDropRate { get { return uncommonDropRate; } }
	public float RareDropRate { get { return rareDropRate; } }
	/// <summary>Legendary.</summary>
	public float LDDropRate { get { return ldDropRate; } }
	public float CollectorDropRate { get { return collectorDropRate; } }
	public float PrismaticDropRate { get { return prismaticDropRate; } }
	public float LeaderDropRate { get { return leaderDropRate; } }
	public float OculusDropRate { get { return oculusDropRate; } }

	public DropRates(Data data) {
		SetData(data);
	}

	/// <summary>
	/// True when the eight rates add up to more than zero, e.g. every rate 0 except oculus at 0.5
	/// gives 0.5, so true; all zero gives false.
	/// </summary>
	public bool HasDropRates() {
		return commonDropRate + uncommonDropRate + rareDropRate + ldDropRate + collectorDropRate + prismaticDropRate + leaderDropRate + oculusDropRate > 0;
	}
}
