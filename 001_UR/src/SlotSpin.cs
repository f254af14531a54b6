using System;
using System.Collections.Generic;

/// <summary>
/// Reels of one spin result, keyed by reel index; the dictionary is rebuilt from scratch whenever
/// "slotsByReel" arrives.
/// </summary>
public class SlotSpin : ServerObject
{
	// ------------------------
	// Attributs
	// ------------------------
	private Dictionary<int, List<SlotInMachine>> slotsByReel;
	private long clintz;
	private long jackpotWon;
	private List<Reward> rewards;

	public Dictionary<int, List<SlotInMachine>> SlotsByReel { get { return  slotsByReel; } }
	public long Clintz { get { return clintz; } }
	public long JackpotWon { get { return jackpotWon; } }
	public List<Reward> Rewards { get { return rewards; } }

	/// <summary>
	/// The clintz this spin won: its line win plus any jackpot. The server already scaled the win to
	/// the spinner's level, so the level only names whose win it is.
	/// </summary>
	public long GetWinnedClintz(int level)
	{
		return clintz + jackpotWon;
	}

	// ------------------------
	// PROPERTIES
	// ------------------------

	// ------------------------
	// BUILDER
	// ------------------------
	public SlotSpin(Data data)
	{
		SetData(data);
	}

	// ------------------------
	// Fonction substantielles
	// ------------------------
	protected override void SetSpecificData(string key, object value)
	{
		if (key.Equals("slotsByReel", StringComparison.OrdinalIgnoreCase))
		{
			slotsByReel = new Dictionary<int, List<SlotInMachine>>();
			// Reel keys come as strings and are parsed to int; a non-numeric key throws, and a
			// repeated key after parsing (for example "1" and "01") throws on Add.
			foreach (KeyValuePair<string, object> col in value as Dictionary<string, object>)
			{
				List<SlotInMachine> slotsInMachine = new List<SlotInMachine>();
				foreach (object item in col.Value as List<object>)
				{
					slotsInMachine.Add(new SlotInMachine(new Data(item)));
				}
				slotsByReel.Add(Convert.ToInt32(col.Key), slotsInMachine);
			}
		}
		else if (key.Equals("rewards", StringComparison.OrdinalIgnoreCase) && value is List<object> list)
		{
			rewards = new List<Reward>();
			foreach (object r in list) rewards.Add(new Reward(new Data(r)));
		}
		// The base handler still runs after the custom parse, so plain fields keep being filled
		// the usual way.
		base.SetSpecificData(key, value);
	}

}
