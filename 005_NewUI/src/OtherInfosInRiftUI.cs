/*
 * Tallies the factions of the cards in the player's and the opponent's hands from RiftMng's
 * current rift, finds a leader card in each hand, and pushes side snapshots to the Rift HUD when
 * it is enabled. Refresh recomputes leaders and both sides' faction counts, then pushes both
 * sides. RefreshPlayerInfos does the same for the player side only. Each player recount also goes
 * through a new-bonus check that compares the counts with the previous snapshot. Factions that
 * newly reach a bonus tier get a card glow and a jingle, except on the very first check, which
 * only records the baseline.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using UR.Game.Screens.RiftHud;

public class OtherInfosInRiftUI : MonoBehaviour
{
	/// <summary>
	/// Replaced by a new dictionary on every player recount. It is null until the first
	/// calculation, which the GetPlayerFactionsWithBonusEnabled lazy path relies on.
	/// </summary>
	private SortedDictionary<int, FactionCount> factionsInPlayerHand;

	/// <summary>
	/// Faction IDs whose bonus tier was newly reached since the previous check. The list is cleared
	/// after the glow animation finishes, or right away on the first check.
	/// </summary>
	public List<int> NewFactionsBonuses
	{
		get { return newFactionsBonuses; }
		set { newFactionsBonuses = value; }
	}

	private RiftCard leaderInPlayerHand;

	/// <summary>
	/// Only updated when a leader card is found in the player's hand. When there is no leader it
	/// keeps its last value.
	/// </summary>
	private bool isLeaderInPlayerHandBlocked;

	private SortedDictionary<int, FactionCount> factionsInOpponentHand;

	private RiftCard leaderInOpponentHand;

	/// <summary>
	/// Previous player tallies. It holds the old dictionary instance, and each recount allocates a
	/// fresh one, so the stored reference keeps the prior counts intact.
	/// </summary>
	private SortedDictionary<int, FactionCount> oldFactionsInPlayerHand = new SortedDictionary<int, FactionCount>();

	private List<int> newFactionsBonuses = new List<int>();

	/// <summary>
	/// True until the first new-bonus check, so the hand present at startup is recorded without
	/// triggering the glow animation.
	/// </summary>
	private bool isFirstNewFactionBonusCheck = true;

	private bool isSmall;

	private Coroutine animateNewFactionsCr;

	/// <summary>
	/// Everything is computed before the two pushes, because the pushes read the leader fields and
	/// faction dictionaries filled by the earlier calls.
	/// </summary>
	public void Refresh(bool small)
	{
		isSmall = small;
		RefreshLeaders();
		RefreshFactions();
		PushUITKPlayerInfos();
		PushUITKOpponentInfos();
	}

	/// <summary>
	/// Leaves the opponent's leader and faction data as they were; only the player side is
	/// recomputed and re-pushed.
	/// </summary>
	public void RefreshPlayerInfos(bool small)
	{
		isSmall = small;
		GetLeaderInPlayerHand();
		CalculateFactionsInPlayerHand();
		CheckForNewFactionsBonuses();
		PushUITKPlayerInfos();
	}

	/// <summary>
	/// Returns an empty list for null input. Factions are visited in descending ID order, and each
	/// can yield up to two snaps, prismatic first, then normal. A kind is shown when its unblocked
	/// plus blocked count reaches the first bonus tier's Count. Example: with a tier Count of 3,
	/// NormalCount 2 and BlockedNormalCount 1 give 3, so a snap with Count 2 and Blocked 1 is
	/// added. Factions that are unknown or have no bonuses are skipped.
	/// </summary>
	private List<UITKFactionSnap> BuildUITKFactionSnaps(SortedDictionary<int, FactionCount> factions)
	{
		List<UITKFactionSnap> result = new List<UITKFactionSnap>();
		if (factions == null)
		{
			return result;
		}
		foreach (KeyValuePair<int, FactionCount> item in factions.OrderByDescending((KeyValuePair<int, FactionCount> key) => key.Value))
		{
			RiftFaction faction = RiftMng.Instance.GetFaction(item.Key);
			if (faction == null || faction.Bonuses == null || faction.Bonuses.Count == 0)
			{
				continue;
			}
			// The > 0 test matters when the first tier's Count is 0. Without it, a faction holding
			// only normal cards would also emit an empty prismatic snap.
			if (item.Value.PrismaticCount + item.Value.BlockedPrismaticCount >= faction.Bonuses[0].Count && (item.Value.PrismaticCount + item.Value.BlockedPrismaticCount) > 0)
			{
				result.Add(new UITKFactionSnap
				{
					Faction = faction,
					Count = item.Value.PrismaticCount,
					Blocked = item.Value.BlockedPrismaticCount,
					Prismatic = true
				});
			}
			if (item.Value.NormalCount + item.Value.BlockedNormalCount >= faction.Bonuses[0].Count && (item.Value.NormalCount + item.Value.BlockedNormalCount) > 0)
			{
				result.Add(new UITKFactionSnap
				{
					Faction = faction,
					Count = item.Value.NormalCount,
					Blocked = item.Value.BlockedNormalCount,
					Prismatic = false
				});
			}
		}
		return result;
	}

	private void PushUITKPlayerInfos()
	{
		// Nothing is sent while the HUD is disabled or no HUD instance is current.
		if (!NewUI.RiftHud.Enabled || NewUI.RiftHud.Current == null)
		{
			return;
		}
		string leaderEffect = "";
		// A missing or blocked leader leaves the effect text empty.
		if (leaderInPlayerHand != null && !isLeaderInPlayerHandBlocked)
		{
			// The rift-wide leader ability takes precedence. Only when it is null is the leader's
			// own bonus looked up by character ID. A non-empty State, the same test that marks
			// cards as prismatic, is passed as the second description argument.
			RiftBonus leaderBonus = RiftMng.Instance.CurrentRift.PlayerLeaderBonusGlobalAbility;
			if (leaderBonus == null)
			{
				leaderBonus = RiftMng.Instance.GetLeaderBonus(leaderInPlayerHand.CharacterID);
			}
			if (leaderBonus != null)
			{
				leaderEffect = RiftConfig.GetLeaderSkillDescription(leaderBonus, !string.IsNullOrEmpty(leaderInPlayerHand.State));
			}
		}
		NewUI.RiftHud.Current.SetRiftPlayerInfos(new UITKSideInfosSnap
		{
			Leader = leaderInPlayerHand,
			LeaderBlocked = isLeaderInPlayerHandBlocked,
			LeaderEffect = leaderEffect,
			Factions = BuildUITKFactionSnaps(factionsInPlayerHand)
		});
	}

	private void PushUITKOpponentInfos()
	{
		if (NewUI.RiftHud.Enabled && NewUI.RiftHud.Current != null)
		{
			// The opponent leader is always sent as unblocked and with no effect text.
			NewUI.RiftHud.Current.SetRiftOpponentInfos(new UITKSideInfosSnap
			{
				Leader = leaderInOpponentHand,
				LeaderBlocked = false,
				Factions = BuildUITKFactionSnaps(factionsInOpponentHand)
			});
		}
	}

	/// <summary>
	/// CheckForNewFactionsBonuses must run right after the player recount, because it compares the
	/// fresh dictionary against the old snapshot and then replaces that snapshot.
	/// </summary>
	private void RefreshFactions()
	{
		CalculateFactionsInPlayerHand();
		CheckForNewFactionsBonuses();
		CalculateFactionsInOpponentHand();
	}

	/// <summary>
	/// Skips faction IDs of 0 or below, 7 (the leader ID used by GetLeaderInPlayerHand) and 8. A
	/// card counts as blocked when any stage variable in any set sits at the card's position,
	/// affects the player and has ID 4. An empty State counts as normal, anything else as
	/// prismatic. Example: two normal faction-3 cards, one of them blocked, give NormalCount 1 and
	/// BlockedNormalCount 1.
	/// </summary>
	private void CalculateFactionsInPlayerHand()
	{
		factionsInPlayerHand = new SortedDictionary<int, FactionCount>();
		bool isFactionBlocked = false;
		foreach (RiftCard card in RiftMng.Instance.CurrentRift.PlayerHand.Cards)
		{
			// Reset for each card so a block on an earlier card does not carry over.
			isFactionBlocked = false;
			if (card.FactionID > 0 && card.FactionID != 7 && card.FactionID != 8)
			{
				foreach (RiftStageVariableSet set in RiftMng.Instance.CurrentRift.Stage.StageVariablesSets)
				{
					foreach (RiftStageVariable variable in set.StageVariables)
					{
						if (variable.Position == card.Position && variable.AffectsPlayer && variable.ID == 4)
						{
							isFactionBlocked = true;
						}
					}
				}
				// The entry is created before the blocked branch, so a faction whose cards are all
				// blocked still appears, with zero unblocked counts.
				if (!factionsInPlayerHand.ContainsKey(card.FactionID))
				{
					factionsInPlayerHand.Add(card.FactionID, new FactionCount(card.FactionID, 0, 0));
				}
				if (!isFactionBlocked)
				{
					if (string.IsNullOrEmpty(card.State))
					{
						factionsInPlayerHand[card.FactionID].NormalCount++;
					}
					else
					{
						factionsInPlayerHand[card.FactionID].PrismaticCount++;
					}
					// Skips the blocked increments below; unblocked cards never add to the blocked
					// counts.
					continue;
				}
				if (string.IsNullOrEmpty(card.State))
				{
					factionsInPlayerHand[card.FactionID].BlockedNormalCount++;
				}
				else
				{
					factionsInPlayerHand[card.FactionID].BlockedPrismaticCount++;
				}
			}
		}
	}

	/// <summary>
	/// Computes the player tallies lazily if no recount has happened yet. It returns, in descending
	/// ID order, the factions whose unblocked count of one kind reaches the first tier's Count. A
	/// non-empty state selects the prismatic count; otherwise the normal count is used. Unlike the
	/// HUD snaps, blocked cards do not count here.
	/// </summary>
	public List<int> GetPlayerFactionsWithBonusEnabled(string state)
	{
		if (factionsInPlayerHand == null)
		{
			CalculateFactionsInPlayerHand();
		}
		List<int> result = new List<int>();
		foreach (KeyValuePair<int, FactionCount> item in factionsInPlayerHand.OrderByDescending((KeyValuePair<int, FactionCount> key) => key.Value))
		{
			if (!string.IsNullOrEmpty(state))
			{
				if (item.Value.PrismaticCount >= RiftMng.Instance.GetFaction(item.Key).Bonuses[0].Count && !result.Contains(item.Key))
				{
					result.Add(item.Key);
				}
			}
			else if (item.Value.NormalCount >= RiftMng.Instance.GetFaction(item.Key).Bonuses[0].Count && !result.Contains(item.Key))
			{
				result.Add(item.Key);
			}
		}
		return result;
	}

	/// <summary>
	/// Checks every bonus tier of every faction, for prismatic and normal counts separately. A
	/// faction is flagged when a count now reaches a tier's Count and the faction was absent from
	/// the previous snapshot or its previous count was below that Count. Example: with tiers 2 and
	/// 4, a normal count going from 3 to 4 newly reaches tier 4, so the faction is flagged. Blocked
	/// counts are ignored, and each faction ID is added at most once.
	/// </summary>
	private void CheckForNewFactionsBonuses()
	{
		foreach (KeyValuePair<int, FactionCount> item in factionsInPlayerHand.OrderByDescending((KeyValuePair<int, FactionCount> key) => key.Value))
		{
			foreach (RiftFactionBonus bonus in RiftMng.Instance.GetFaction(item.Key).Bonuses)
			{
				if (item.Value.PrismaticCount >= bonus.Count)
				{
					if (!oldFactionsInPlayerHand.ContainsKey(item.Key))
					{
						if (!newFactionsBonuses.Contains(item.Key))
						{
							newFactionsBonuses.Add(item.Key);
						}
					}
					else if (oldFactionsInPlayerHand[item.Key].PrismaticCount < bonus.Count && !newFactionsBonuses.Contains(item.Key))
					{
						newFactionsBonuses.Add(item.Key);
					}
				}
				// The normal check runs whether or not the prismatic branch already matched this
				// tier; a faction already flagged is not added again.
				if (item.Value.NormalCount < bonus.Count)
				{
					continue;
				}
				if (!oldFactionsInPlayerHand.ContainsKey(item.Key))
				{
					if (!newFactionsBonuses.Contains(item.Key))
					{
						newFactionsBonuses.Add(item.Key);
					}
				}
				else if (oldFactionsInPlayerHand[item.Key].NormalCount < bonus.Count && !newFactionsBonuses.Contains(item.Key))
				{
					newFactionsBonuses.Add(item.Key);
				}
			}
		}
		// The snapshot is replaced before the animation starts, so the next check compares against
		// these counts.
		oldFactionsInPlayerHand = factionsInPlayerHand;
		// On the first check the baseline is only recorded and any flags are discarded.
		if (isFirstNewFactionBonusCheck)
		{
			NewFactionsBonuses.Clear();
			isFirstNewFactionBonusCheck = false;
		}
		else
		{
			Coroutines.SecureStart(AnimateNewFactions(), ref animateNewFactionsCr);
		}
	}

	/// <summary>
	/// Goes through the flagged factions in the order they were added. Each one makes the player's
	/// cards of that faction glow in the faction's color, plays a jingle whose name includes the
	/// faction ID, and waits 1.5 seconds. Two flagged factions therefore take about 3 seconds
	/// before the list is cleared.
	/// </summary>
	private IEnumerator AnimateNewFactions()
	{
		foreach (int factionId in newFactionsBonuses)
		{
			foreach (RiftCardPrefab card in RiftScene.Instance.GetPlayerCards())
			{
				if (card.Card.FactionID == factionId)
				{
					card.ShowGlowCardVFX(RiftConfig.GetFactionColor((RiftConfig.FACTION)factionId), 1f);
				}
			}
			SoundMng.Instance.PlaySFX("rift_factionjingle_" + factionId + "_*");
			yield return new WaitForSeconds(1.5f);
		}
		NewFactionsBonuses.Clear();
	}

	/// <summary>
	/// Mirrors the player count with one difference: the blocking variables here are those that do
	/// not affect the player. Blocked cards are dropped entirely, with no entry and no blocked
	/// counts, so the opponent's HUD snaps reflect only unblocked cards.
	/// </summary>
	private void CalculateFactionsInOpponentHand()
	{
		factionsInOpponentHand = new SortedDictionary<int, FactionCount>();
		bool isFactionBlocked = false;
		foreach (RiftCard card in RiftMng.Instance.CurrentRift.OpponentHand.Cards)
		{
			isFactionBlocked = false;
			if (card.FactionID > 0 && card.FactionID != 7 && card.FactionID != 8)
			{
				foreach (RiftStageVariableSet set in RiftMng.Instance.CurrentRift.Stage.StageVariablesSets)
				{
					foreach (RiftStageVariable variable in set.StageVariables)
					{
						if (variable.Position == card.Position && !variable.AffectsPlayer && variable.ID == 4)
						{
							isFactionBlocked = true;
						}
					}
				}
				if (!isFactionBlocked)
				{
					if (!factionsInOpponentHand.ContainsKey(card.FactionID))
					{
						factionsInOpponentHand.Add(card.FactionID, new FactionCount(card.FactionID, 0, 0));
					}
					if (string.IsNullOrEmpty(card.State))
					{
						factionsInOpponentHand[card.FactionID].NormalCount++;
					}
					else
					{
						factionsInOpponentHand[card.FactionID].PrismaticCount++;
					}
				}
			}
		}
	}

	/// <summary>
	/// Same selection as GetPlayerFactionsWithBonusEnabled, applied to the opponent tallies and
	/// computed lazily when they are null.
	/// </summary>
	public List<int> GetOpponentFactionsWithBonusEnabled(string state)
	{
		if (factionsInOpponentHand == null)
		{
			CalculateFactionsInOpponentHand();
		}
		List<int> result = new List<int>();
		foreach (KeyValuePair<int, FactionCount> item in factionsInOpponentHand.OrderByDescending((KeyValuePair<int, FactionCount> key) => key.Value))
		{
			if (!string.IsNullOrEmpty(state))
			{
				if (item.Value.PrismaticCount >= RiftMng.Instance.GetFaction(item.Key).Bonuses[0].Count && !result.Contains(item.Key))
				{
					result.Add(item.Key);
				}
			}
			else if (item.Value.NormalCount >= RiftMng.Instance.GetFaction(item.Key).Bonuses[0].Count && !result.Contains(item.Key))
			{
				result.Add(item.Key);
			}
		}
		return result;
	}

	private void RefreshLeaders()
	{
		GetLeaderInPlayerHand();
		GetLeaderInOpponentHand();
	}

	/// <summary>
	/// Returns an empty list when there is no current rift or stage, so the loops below just do
	/// nothing.
	/// </summary>
	private static List<RiftStageVariableSet> StageSets()
	{
		return RiftMng.Instance.CurrentRift?.Stage?.StageVariablesSets ?? new List<RiftStageVariableSet>();
	}

	/// <summary>
	/// Returns an empty list for a missing hand, which keeps the leader lookups null-tolerant.
	/// </summary>
	private static List<RiftCard> HandCards(RiftHand hand)
	{
		return hand?.Cards ?? new List<RiftCard>();
	}

	/// <summary>
	/// The first card with faction ID 7 becomes the leader. It is marked blocked by the same
	/// stage-variable rule the player faction count uses. With no such card, the leader is set to
	/// null.
	/// </summary>
	private void GetLeaderInPlayerHand()
	{
		foreach (RiftCard card in HandCards(RiftMng.Instance.CurrentRift?.PlayerHand))
		{
			if (card.FactionID == 7)
			{
				isLeaderInPlayerHandBlocked = false;
				foreach (RiftStageVariableSet set in StageSets())
				{
					foreach (RiftStageVariable variable in set.StageVariables)
					{
						if (variable.Position == card.Position && variable.AffectsPlayer && variable.ID == 4)
						{
							isLeaderInPlayerHandBlocked = true;
						}
					}
				}
				leaderInPlayerHand = card;
				return;
			}
		}
		leaderInPlayerHand = null;
	}

	/// <summary>
	/// Takes the first faction-7 card in the opponent's hand with no blocked check, or null when
	/// there is none.
	/// </summary>
	private void GetLeaderInOpponentHand()
	{
		foreach (RiftCard card in HandCards(RiftMng.Instance.CurrentRift?.OpponentHand))
		{
			if (card.FactionID != 7)
			{
				continue;
			}
			leaderInOpponentHand = card;
			return;
		}
		leaderInOpponentHand = null;
	}

	/// <summary>
	/// Each tooltip handler shows a title and body passed through T._ in the shared 3D UI tooltip.
	/// </summary>
	public void OnStageToolTip()
	{
		Scene3DUi.Instance.ShowTooltip(T._("Stages"), T._("A run in The Rift consists of stages that progress until you run out of health points. Aside from some specific stages, each stage contains an opponent to defeat. You must defeat them to advance to the next stage using the map."));
	}

	public void OnFightsToolTip()
	{
		Scene3DUi.Instance.ShowTooltip(T._("Fights"), T._("The battle is very simple: when you click the Fight button, each character faces off against the one opposite it; the higher the win-rate, the more likely you are to win. Keep in mind that the outcome of these duels remains random if your win-rate isn't significant enough."));
	}

	public void OnCardsLeftToolTip()
	{
		Scene3DUi.Instance.ShowTooltip(T._("Cards left"), T._("At each pick step, 3 new characters are drawn. Their initial power is adjusted based on your progress in the run. The longer you last, the more powerful your draw will be. However, keep in mind that the same applies to your opponent."));
	}

	public void OnRewardsToolTip()
	{
		Scene3DUi.Instance.ShowTooltip(T._("Dimensional shards"), T._("The more you can accumulate, the more and better rewards you will receive. Additionally, with certain bonuses acquired through the skill tree, you can further increase the quantity of your rewards and unlock new types."));
	}

	public void OnPrismaticModeToolTip()
	{
		Scene3DUi.Instance.ShowTooltip(T._("Prismatic mode"), T._("Once your draw is empty and you unlocked the Prismatic mode skill, you enter Prismatic Mode. In this mode, everything and everyone is way more powerful."));
	}
}
