using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game modes the server offers (rooms.get: battle rules with their rooms), the player's
/// data in each and the daily boxes (rooms.playerData), and the modes' pictures.
/// </summary>
public class BattleRulesMng : MonoBehaviour
{
	public static BattleRulesMng Instance;

	public BattleRulesMng()
	{
		Instance = this;
	}

	public List<BattleRule> BattleRules { get; } = new List<BattleRule>();

	readonly Dictionary<int, DailyBox> dailyBoxes = new Dictionary<int, DailyBox>();

	/// <summary>
	/// Called when the daily boxes' timers are refreshed (the play view sets and clears it).
	/// </summary>
	public Action OnDailyBoxesTimerRefresh;

	/// <summary>
	/// cb runs on success and failure alike, so the boot always goes on.
	/// </summary>
	public void LoadRooms(Action cb)
	{
		API.DoSingleApiCall(new APICall("rooms.get", null, (Data data, ErrorsData errors) =>
		{
			if ((errors == null || !errors.HasErrors()) && data.Exist("battleRules"))
			{
				// Keeps each mode's player data across reloads.
				var previous = new Dictionary<int, BattleRule.RulePlayerData>();
				foreach (BattleRule r in BattleRules) if (r.PlayerData != null) previous[r.ID] = r.PlayerData;
				BattleRules.Clear();
				foreach (object o in data.Get<List<object>>("battleRules"))
				{
					var rule = new BattleRule(new Data(o));
					if (previous.TryGetValue(rule.ID, out var pd)) rule.PlayerData = pd;
					BattleRules.Add(rule);
				}
			}
			if (cb != null) cb();
		}, error => { if (cb != null) cb(); }));
	}

	public void LoadPlayerData(Action cb)
	{
		API.DoSingleApiCall(new APICall("rooms.playerData", null, (Data data, ErrorsData errors) =>
		{
			if (errors == null || !errors.HasErrors())
			{
				if (data.Exist("playerData"))
					foreach (object o in data.Get<List<object>>("playerData"))
					{
						var pd = new BattleRule.RulePlayerData(new Data(o));
						BattleRule rule = GetBattleRule(pd.IDBattleRule);
						if (rule != null) rule.PlayerData = pd;
					}
				if (data.Exist("dailyBoxes"))
				{
					dailyBoxes.Clear();
					foreach (object o in data.Get<List<object>>("dailyBoxes"))
					{
						var d = new Data(o);
						dailyBoxes[d.Get<int>("idBattleRule")] = new DailyBox(d);
					}
					if (OnDailyBoxesTimerRefresh != null) OnDailyBoxesTimerRefresh();
				}
			}
			if (cb != null) cb();
		}, error => { if (cb != null) cb(); }));
	}

	public BattleRule GetBattleRule(long id)
	{
		return BattleRules.Find(r => r.ID == id);
	}

	public DailyBox GetDailyBoxForMode(long id)
	{
		return dailyBoxes.TryGetValue((int)id, out DailyBox box) ? box : null;
	}

	// Pictures in Resources/Modes/<id>/; null when the mode has none.
	public Sprite GetBattleRuleLogo(long id)
	{
		return Resources.Load<Sprite>("Modes/" + id + "/logo");
	}

	public Sprite GetBattleRuleBackground(long id)
	{
		return Resources.Load<Sprite>("Modes/" + id + "/background");
	}
}
