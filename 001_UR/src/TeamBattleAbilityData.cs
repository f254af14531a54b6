/// <summary>
/// Holds one team battle ability use filled by SetData: who used it, who received it, the attribute
/// it touches, what it does to that attribute, whether it lasts, and its quantity. The getters turn
/// raw values into AbilitiesConfig enums. ID maps 1, 2 and 3 to KO, SURESHOT and PERFECT, and any
/// other number to KO. Attribute codes are matched exactly and case-sensitively, e.g. "pwr&amp;dmg"
/// gives POWER_AND_DAMAGES. Null, empty or unknown codes give NONE for both the affected attribute
/// and the action.
/// </summary>
public class TeamBattleAbilityData : ServerObject {
	/**
	 * Attributes
	 */
	private int id;
	private int fromPlayerID;
	private int toPlayerID;
	private string attributeAffected;
	private string attributeAction;
	private bool isPermanent;
	private int quantity;

	/**
	 * Getters
	 */
	public AbilitiesConfig.ID_TEAMBATTLE_ABILITY ID {
		get {
			switch (id) {
				case 1:
					return AbilitiesConfig.ID_TEAMBATTLE_ABILITY.KO;
				case 2:
					return AbilitiesConfig.ID_TEAMBATTLE_ABILITY.SURESHOT;
				case 3:
					return AbilitiesConfig.ID_TEAMBATTLE_ABILITY.PERFECT;
				default:
					return AbilitiesConfig.ID_TEAMBATTLE_ABILITY.KO;
			}
		}
	}
	public int FromPlayerID { get { return fromPlayerID; } }
	public int ToPlayerID { get { return toPlayerID; } }
	public AbilitiesConfig.ATTRIBUTE_AFFECTED AttributeAffected {
		get {
			if (string.IsNullOrEmpty(attributeAffected)) {
				return AbilitiesConfig.ATTRIBUTE_AFFECTED.NONE;
			}
			else {
				switch (attributeAffected) {
					case "xp":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.XP;
					case "pwr&dmg":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES;
					case "pwr":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER;
					case "dmg":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES;
					case "atk":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK;
					case "life&pillz":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ;
					case "life":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE;
					case "pillz":
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ;
					default:
						return AbilitiesConfig.ATTRIBUTE_AFFECTED.NONE;
				}
			}
		}
	}
	public AbilitiesConfig.ATTRIBUTE_ACTION AttributeAction {
		get {
			if (string.IsNullOrEmpty(attributeAction)) {
				return AbilitiesConfig.ATTRIBUTE_ACTION.NONE;
			}
			else {
				switch (attributeAction) {
					case "copy":
						return AbilitiesConfig.ATTRIBUTE_ACTION.COPY;
					case "protect":
						return AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT;
					case "limit":
						return AbilitiesConfig.ATTRIBUTE_ACTION.LIMIT;
					case "stop_modif":
						return AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION;
					case "increase":
						return AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE;
					case "decrease":
						return AbilitiesConfig.ATTRIBUTE_ACTION.DECREASE;
					case "simplify":
						return AbilitiesConfig.ATTRIBUTE_ACTION.SIMPLIFY;
					default:
						return AbilitiesConfig.ATTRIBUTE_ACTION.NONE;
				}
			}
		}
	}
	public bool IsPermanent { get { return isPermanent; } }
	public int Quantity { get { return quantity; } }

	/**
	 * Constructor
	 */
	public TeamBattleAbilityData (Data data) {
		SetData(data);
	}
}
