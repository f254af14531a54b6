/*
 * Reads an ability's tuning values from data and turns its string codes into AbilitiesConfig enums
 * each time a property is read. Numeric effect values start at -1 and flags start at false. Each
 * code string is matched exactly and case-sensitively, so a null, empty or unknown code falls back
 * to a default kind: ANY, NONE, or PLAYER for the affected side. Only the three clan-requirement
 * lists get their own parsing, in SetSpecificData.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The complete data of an ability or a defensive ability.
/// </summary>
public class AbilityData : ServerObject
{
	// Ability effects
	private int value = -1;
	/// <summary>
	/// Returns the magnitude of the stored value. A stored -5 reads as 5, and the unset default -1
	/// reads as 1, so the sign is never visible through this property.
	/// </summary>
	public int Value { get { return Math.Abs(value); } }

	/// <summary>
	/// Unlike Value, min, max and condition come back raw, so -1 here still means the field was
	/// never set or was set to -1.
	/// </summary>
	private int valueMin = -1;
	public int ValueMin { get { return valueMin; } }
	private int valueMax = -1;
	public int ValueMax { get { return valueMax; } }

	private int valueCondition = -1;
	public int ValueCondition { get { return valueCondition; } }

	private string betPillzLink;
	public string BetPillzLink { get { return betPillzLink; } }

	// Activation conditions
	private string positionRequirement; // null or "attacker" or "defender"
	/// <summary>
	/// Null or empty maps to ANY. So does any other string, such as "Attacker", because the
	/// comparison is exact and case-sensitive.
	/// </summary>
	public AbilitiesConfig.POSITION_REQUIREMENT PositionRequirement
	{
		get { return string.IsNullOrEmpty(positionRequirement) ? AbilitiesConfig.POSITION_REQUIREMENT.ANY : positionRequirement == "attacker" ? AbilitiesConfig.POSITION_REQUIREMENT.ATTACKER : positionRequirement == "defender" ? AbilitiesConfig.POSITION_REQUIREMENT.DEFENDER : AbilitiesConfig.POSITION_REQUIREMENT.ANY; }
	}

	private string previousRoundRequirement; // null or "win" or "lose"
	/// <summary>
	/// The same fallback applies: only the exact strings "win" and "lose" pick a side, and
	/// everything else, including null, means ANY.
	/// </summary>
	public AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT PreviousRoundRequirement
	{
		get { return string.IsNullOrEmpty(previousRoundRequirement) ? AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.ANY : previousRoundRequirement == "win" ? AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.WIN : previousRoundRequirement == "lose" ? AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.LOSE : AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.ANY; }
	}

	private string currentRoundRequirement; // null or "sureshot" or "perfect" or "win" or "lose"
	/// <summary>
	/// The codes are tested in the order sureshot, perfect, win, lose. Each test is an exact
	/// equality, so the order does not change the result, and any other value gives ANY.
	/// </summary>
	public AbilitiesConfig.CURRENT_ROUND_REQUIREMENT CurrentRoundRequirement
	{
		get { return string.IsNullOrEmpty(currentRoundRequirement) ? AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.ANY : currentRoundRequirement == "sureshot" ? AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.SURESHOT : currentRoundRequirement == "perfect" ? AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.PERFECT : currentRoundRequirement == "win" ? AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.WIN : currentRoundRequirement == "lose" ? AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.LOSE : AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.ANY; }
	}

	private string indexRequirement; // null or "symmetry" or "asymmetry"
	/// <summary>
	/// "symmetry" and "asymmetry" are the only values that restrict; anything else reads as ANY.
	/// </summary>
	public AbilitiesConfig.INDEX_REQUIREMENT IndexRequirement
	{
		get { return string.IsNullOrEmpty(indexRequirement) ? AbilitiesConfig.INDEX_REQUIREMENT.ANY : indexRequirement == "symmetry" ? AbilitiesConfig.INDEX_REQUIREMENT.SYMMETRY : indexRequirement == "asymmetry" ? AbilitiesConfig.INDEX_REQUIREMENT.ASYMMETRY : AbilitiesConfig.INDEX_REQUIREMENT.ANY; }
	}

	/// <summary>
	/// The list stays null until a clanRequirement key is handled in SetSpecificData, so callers
	/// can get null as well as the empty list the field comment mentions.
	/// </summary>
	private List<int> clanRequirement; // No condition when empty
	public List<int> ClanRequirement { get { return clanRequirement; } }

	/// <summary>
	/// As with clanRequirement, this stays null unless a previousClanRequirement key arrived.
	/// </summary>
	private List<int> previousClanRequirement; // No condition when empty
	public List<int> PreviousClanRequirement { get { return previousClanRequirement; } }

	/// <summary>
	/// Filled from the key oppClanRequirement, not opponentClanRequirement, and null if that key
	/// never arrived.
	/// </summary>
	private List<int> opponentClanRequirement; // No condition when empty
	public List<int> OpponentClanRequirement { get { return opponentClanRequirement; } }

	// Side and attribute affected
	private string sideAffected; // null or "both" or "player" or "opponent"
	/// <summary>
	/// Unlike the other codes, the fallback here is PLAYER rather than a neutral value: null, empty
	/// and unrecognised strings all mean the player's side.
	/// </summary>
	public AbilitiesConfig.SITE_AFFECTED SideAffected
	{
		get { return string.IsNullOrEmpty(sideAffected) ? AbilitiesConfig.SITE_AFFECTED.PLAYER : sideAffected == "both" ? AbilitiesConfig.SITE_AFFECTED.BOTH : sideAffected == "player" ? AbilitiesConfig.SITE_AFFECTED.PLAYER : sideAffected == "opponent" ? AbilitiesConfig.SITE_AFFECTED.OPPONENT : AbilitiesConfig.SITE_AFFECTED.PLAYER; }
	}
	private string attributeAffected; // null or "xp" or "pwr&dmg" or "pwr" or "dmg" or "atk" or "life&pillz" or "life" or "pillz"
	/// <summary>
	/// Each code is matched whole, so "pwr&amp;dmg" yields POWER_AND_DAMAGES and never POWER;
	/// unknown or missing codes give NONE.
	/// </summary>
	public AbilitiesConfig.ATTRIBUTE_AFFECTED AttributeAffected
	{
		get { return string.IsNullOrEmpty(attributeAffected) ? AbilitiesConfig.ATTRIBUTE_AFFECTED.NONE : attributeAffected == "xp" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.XP : attributeAffected == "pwr&dmg" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES : attributeAffected == "pwr" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER : attributeAffected == "dmg" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES : attributeAffected == "atk" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK : attributeAffected == "life&pillz" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ : attributeAffected == "life" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE : attributeAffected == "pillz" ? AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ : AbilitiesConfig.ATTRIBUTE_AFFECTED.NONE; }
	}
	private string attributeAction; // null or "copy" or "protect" or "limit" or "stop_modif" or "increase" or "decrease" or "simplify"
	/// <summary>
	/// "stop_modif" is the one code spelled differently from its enum name, STOP_MODIFICATION.
	/// Missing or unknown codes give NONE.
	/// </summary>
	public AbilitiesConfig.ATTRIBUTE_ACTION AttributeAction
	{
		get { return string.IsNullOrEmpty(attributeAction) ? AbilitiesConfig.ATTRIBUTE_ACTION.NONE : attributeAction == "copy" ? AbilitiesConfig.ATTRIBUTE_ACTION.COPY : attributeAction == "protect" ? AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT : attributeAction == "limit" ? AbilitiesConfig.ATTRIBUTE_ACTION.LIMIT : attributeAction == "stop_modif" ? AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION : attributeAction == "increase" ? AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE : attributeAction == "decrease" ? AbilitiesConfig.ATTRIBUTE_ACTION.DECREASE : attributeAction == "simplify" ? AbilitiesConfig.ATTRIBUTE_ACTION.SIMPLIFY : AbilitiesConfig.ATTRIBUTE_ACTION.NONE; }
	}
	private string specialAction; // null or "increase_xp" or "strike_back" or "remove_conditions" or "extra_round" or "stop_ability" or "stop_bonus" or "protect_ability" or "protect_bonus" or "convert_dmg_to_life" or "convert_opp_dmg_to_life" or "recover_pillz" or "convert_dmg_to_pillz" or "convert_opp_dmg_to_pillz" or "copy_bonus" or "copy_ability" or "tie_break" or "activate_all_bonuses" or "convert_pwr_to_atk" or "convert_dmg_to_atk" or "convert_opp_pwr_to_atk" or "convert_opp_dmg_to_atk" or "mock" or "random_abilities" or "cancel_min_max" or "ko" or "overdose"
	/// <summary>
	/// Short codes expand to longer enum names, for example "convert_opp_dmg_to_pillz" to
	/// CONVERT_OPPONENT_DAMAGES_TO_PILLZ and "ko" to KO. A code not in the chain, including a typo
	/// or a change of case, reads as NONE.
	/// </summary>
	public AbilitiesConfig.SPECIAL_ACTION SpecialAction
	{
		get { return string.IsNullOrEmpty(specialAction) ? AbilitiesConfig.SPECIAL_ACTION.NONE : specialAction == "increase_xp" ? AbilitiesConfig.SPECIAL_ACTION.INCREASE_XP : specialAction == "strike_back" ? AbilitiesConfig.SPECIAL_ACTION.STRIKE_BACK : specialAction == "remove_conditions" ? AbilitiesConfig.SPECIAL_ACTION.REMOVE_CONDITIONS : specialAction == "extra_round" ? AbilitiesConfig.SPECIAL_ACTION.EXTRA_ROUND : specialAction == "stop_ability" ? AbilitiesConfig.SPECIAL_ACTION.STOP_ABILITY : specialAction == "stop_bonus" ? AbilitiesConfig.SPECIAL_ACTION.STOP_BONUS : specialAction == "protect_ability" ? AbilitiesConfig.SPECIAL_ACTION.PROTECT_ABILITY : specialAction == "protect_bonus" ? AbilitiesConfig.SPECIAL_ACTION.PROTECT_BONUS : specialAction == "recover_pillz" ? AbilitiesConfig.SPECIAL_ACTION.RECOVER_PILLZ : specialAction == "convert_dmg_to_life" ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_DAMAGES_TO_LIFE : specialAction == "convert_opp_dmg_to_life"  ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_OPPONENT_DAMAGES_TO_LIFE : specialAction == "convert_dmg_to_pillz" ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_DAMAGES_TO_PILLZ : specialAction == "convert_opp_dmg_to_pillz"  ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_OPPONENT_DAMAGES_TO_PILLZ : specialAction == "copy_bonus" ? AbilitiesConfig.SPECIAL_ACTION.COPY_BONUS : specialAction == "copy_ability" ? AbilitiesConfig.SPECIAL_ACTION.COPY_ABILITY : specialAction == "tie_break" ? AbilitiesConfig.SPECIAL_ACTION.TIE_BREAK : specialAction == "activate_all_bonuses" ? AbilitiesConfig.SPECIAL_ACTION.ACTIVATE_ALL_BONUSES : specialAction == "convert_pwr_to_atk" ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_POWER_TO_ATTACK : specialAction == "convert_dmg_to_atk" ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_DAMAGES_TO_ATTACK : specialAction == "convert_opp_pwr_to_atk"  ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_OPPONENT_POWER_TO_ATTACK : specialAction == "convert_opp_dmg_to_atk"  ? AbilitiesConfig.SPECIAL_ACTION.CONVERT_OPPONENT_DAMAGES_TO_ATTACK : specialAction == "mock" ? AbilitiesConfig.SPECIAL_ACTION.MOCK : specialAction == "random_abilities" ? AbilitiesConfig.SPECIAL_ACTION.RANDOM_ABILITIES : specialAction == "cancel_min_max" ? AbilitiesConfig.SPECIAL_ACTION.CANCEL_MIN_MAX : specialAction == "ko" ? AbilitiesConfig.SPECIAL_ACTION.KO : specialAction == "overdose" ? AbilitiesConfig.SPECIAL_ACTION.OVERDOSE : AbilitiesConfig.SPECIAL_ACTION.NONE; }
	}

	/// <summary>
	/// Every boolean flag defaults to false, so an ability whose data says nothing about a flag is
	/// not inverted, linked or permanent.
	/// </summary>
	private bool isInverted;
	public bool IsInverted { get { return isInverted; } }

	private bool isSupport;
	public bool IsSupport { get { return isSupport; } }

	private bool isAntiSupport;
	public bool IsAntiSupport { get { return isAntiSupport; } }

	private bool isOverdrive;
	public bool IsOverdrive { get { return isOverdrive; } }

	private bool isDivide;
	public bool IsDivide { get { return isDivide; } }

	// Ability effects refering to current battle fight
	private bool isLifeLinked;
	public bool IsLifeLinked { get { return isLifeLinked; } }

	private bool isPillzLinked;
	public bool IsPillzLinked { get { return isPillzLinked; } }

	private bool isLostLifeLinked;
	public bool IsLostLifeLinked { get { return isLostLifeLinked; } }

	private bool isLostPillzLinked;
	public bool IsLostPillzLinked { get { return isLostPillzLinked; } }

	private bool isOppStarsLinked;
	public bool IsOpponentStarsLinked { get { return isOppStarsLinked; } }

	private bool isClanmatesCountLinked;
	public bool IsClanmatesCountLinked { get { return isClanmatesCountLinked; } }

	private bool isAntiClanmatesCountLinked;
	public bool IsAntiClanmatesCountLinked { get { return isAntiClanmatesCountLinked; } }

	private bool isPermanent;
	public bool IsPermanent { get { return isPermanent; } }

	private bool isImmediatePermanent;
	public bool IsImmediatePermanent { get { return isImmediatePermanent; } }

	/// <summary>
	/// The getters convert on each read instead of caching, so each read of an enum property
	/// repeats the string comparisons against whatever SetData stored.
	/// </summary>
	public AbilityData(Data data)
	{
		this.SetData(data);
	}

	/// <summary>
	/// Keys are matched case-insensitively, unlike the code values read by the getters. Keys other
	/// than the three clan lists are ignored here, and base.SetSpecificData is not called.
	/// </summary>
	protected override void SetSpecificData(string key, object value)
	{
		// Retrieve clan requirement
		if (key.Equals("clanRequirement", StringComparison.OrdinalIgnoreCase))
		{
			// The value is read as a comma-separated string; a null value throws
			// NullReferenceException here.
			string str = value.ToString();
			// A fresh list is made each time, so if the key comes twice only the last list
			// survives.
			clanRequirement = new List<int>();
			// An empty string leaves an empty list, meaning no clan condition.
			if (!String.IsNullOrEmpty(str))
			{
				// Each piece goes through Convert.ToInt32. "3, 7" gives [3, 7] because surrounding
				// spaces are allowed. A trailing comma, as in "3,", leaves an empty piece that
				// throws FormatException after 3 has already been added.
				string[] codeStrings = str.Split(',');
				foreach (var codeStrTmp in codeStrings)
					clanRequirement.Add(Convert.ToInt32(codeStrTmp));
			}
		}
		// Retrieve previous clan requirement
		else if (key.Equals("previousClanRequirement", StringComparison.OrdinalIgnoreCase))
		{
			// Same parsing as clanRequirement, into previousClanRequirement.
			string str = value.ToString();
			previousClanRequirement = new List<int>();
			if (!String.IsNullOrEmpty(str))
			{
				string[] codeStrings = str.Split(',');
				foreach (var codeStrTmp in codeStrings)
					previousClanRequirement.Add(Convert.ToInt32(codeStrTmp));
			}
		}
		// Retrieve opponent clan requirement
		else if (key.Equals("oppClanRequirement", StringComparison.OrdinalIgnoreCase))
		{
			// Same parsing again, for the key oppClanRequirement.
			string str = value.ToString();
			opponentClanRequirement = new List<int>();
			if (!String.IsNullOrEmpty(str))
			{
				string[] codeStrings = str.Split(',');
				foreach (var codeStrTmp in codeStrings)
					opponentClanRequirement.Add(Convert.ToInt32(codeStrTmp));
			}
		}
	}
}
