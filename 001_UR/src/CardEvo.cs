using System;
using System.Collections.Generic;

/// <summary>
/// One evolution (level) of a character: its power, damages and the abilities it can show.
/// </summary>
public class CardEvo : ServerObject {
	private int level;
	private int power;
	private int damages;
	private string normalPictureURL;
	private string normalPictureURLNight;
	private string hdPictureURL;
	private string hdPictureURLNight;
	private string ileMaskPictureURL;
	private string ilePictureURL;
	private string rampagePictureURL;
	private List<Ability> abilities = new List<Ability>();

	public int Level { get { return level; } }
	public int Power { get { return power; } }
	public int Damages { get { return damages; } }
	public string NormalPictureURL { get { return normalPictureURL; } }
	public string NormalPictureURLNight { get { return normalPictureURLNight; } }
	public string HDPictureURL { get { return hdPictureURL; } }
	public string HDPictureURLNight { get { return hdPictureURLNight; } }
	/// <summary>The holo mask drawn over serial #1 of an Immortal Legacy Edition copy.</summary>
	public string ILEMaskPictureURL { get { return ileMaskPictureURL; } }
	/// <summary>The picture of the Immortal Legacy Edition (state "i").</summary>
	public string ILEPictureURL { get { return ilePictureURL; } }
	/// <summary>The picture of the Rampage Edition (state "rp").</summary>
	public string RampagePictureURL { get { return rampagePictureURL; } }

	public CardEvo(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("ability", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			abilities.Add(new Ability(new Data(value), false));
		}
		else if (key.Equals("abilities", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			foreach (object ability in (List<object>)value) abilities.Add(new Ability(new Data(ability), false));
		}
	}

	/// <summary>The ability unlocked at this level: the one with the highest unlock level not above it.</summary>
	public Ability GetCurrentAbility() {
		Ability current = null;
		foreach (Ability ability in abilities) {
			if (ability.UnlockLevel <= level && (current == null || ability.UnlockLevel >= current.UnlockLevel)) current = ability;
		}
		return current ?? (abilities.Count > 0 ? abilities[0] : null);
	}
}
