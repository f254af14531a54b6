using System;
using System.Collections.Generic;

/// <summary>
/// The clubs championship calendar (general.config "clubsChampionship"): the state it is in and
/// when that state ends. The states are declared in the order they come.
/// </summary>
public class ClubsChampionship : ServerObject {
	public enum STATE {
		CHAMPIONSHIP_OFF_PERIOD,
		CHAMPIONSHIP_BEFORE_PERIOD,
		CHAMPIONSHIP_PERIOD,
		QUARTER_FINALS_WARS,
		PREPARATION_SEMI,
		ONGOING_SEMI,
		SEMI_FINALS_WARS,
		FINALS_WARS,
		CHAMPIONSHIP_POST_PERIOD,
		CHAMPIONSHIP_REWARDS_PERIOD
	}

	private STATE currentState;
	private long stateEndTimestamp;

	public ClubsChampionship(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		STATE parsed;
		if (key.Equals("state", StringComparison.OrdinalIgnoreCase) && value != null && Enum.TryParse(value.ToString(), true, out parsed)) {
			currentState = parsed;
		}
	}

	/// <summary>The state of the championship as a whole: the war rounds count as its period.</summary>
	public STATE GetChampionshipState() {
		return currentState > STATE.CHAMPIONSHIP_PERIOD && currentState < STATE.CHAMPIONSHIP_POST_PERIOD ? STATE.CHAMPIONSHIP_PERIOD : currentState;
	}

	public bool IsPastState(STATE state) {
		return currentState > state;
	}

	/// <summary>When the current state ends.</summary>
	public long GetCurrentStateTimestamp() {
		return stateEndTimestamp;
	}

	public string GetCurrentStateName() {
		switch (currentState) {
			case STATE.CHAMPIONSHIP_BEFORE_PERIOD: return T._("Registrations");
			case STATE.CHAMPIONSHIP_PERIOD: return T._("Championship in progress");
			case STATE.QUARTER_FINALS_WARS: return T._("Quarter finals");
			case STATE.PREPARATION_SEMI: return T._("Semi finals preparation");
			case STATE.ONGOING_SEMI:
			case STATE.SEMI_FINALS_WARS: return T._("Semi finals");
			case STATE.FINALS_WARS: return T._("Finals");
			case STATE.CHAMPIONSHIP_POST_PERIOD: return T._("Championship over");
			case STATE.CHAMPIONSHIP_REWARDS_PERIOD: return T._("Rewards");
			default: return T._("No championship");
		}
	}
}
