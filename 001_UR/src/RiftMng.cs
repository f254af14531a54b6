/*
 * Client-side holder for rift state and rift reference data, all received through RiftHandler
 * callbacks. Each action method forwards its arguments to RiftHandler and, when the response
 * arrives, hands the returned Data to UpdateRiftData before calling the caller's optional
 * callback, so callbacks already see the refreshed CurrentRift. UpdateRiftData builds a Rift on
 * the first response and updates that same object afterwards. Create, forfeit and the three end
 * methods clear currentRift first so their response builds a new Rift. LoadInfos, GetRiftPlayer
 * and GetRanking fill separate caches read by the lookups, ResetCost and the unlock checks.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class RiftMng : MonoBehaviour
{
    public static RiftMng Instance;

    private Rift currentRift;
    public Rift CurrentRift
    {
        get { return currentRift; }
    }

    private List<RiftBonus> leaderBonuses;
    public List<RiftBonus> LeaderBonuses
    {
        get { return leaderBonuses; }
    }
    private List<RiftFaction> factions;
    public List<RiftFaction> Factions
    {
        get { return factions; }
    }
    private List<RiftAchievement> achievements;
    public List<RiftAchievement> Achievements
    {
        get { return achievements; }
    }

    private RiftPlayer riftPlayer;
    public RiftPlayer RiftPlayer
    {
        get { return riftPlayer; }
    }
    private Ranking ranking;
    public Ranking Ranking
    {
        get { return ranking; }
    }
    private RiftSkill firstSkill;
    public RiftSkill FirstSkill
    {
        get { return firstSkill; }
    }
    private int resetClintzPerSkill;
    /// <summary>
    /// Counts unlocked skill IDs above zero other than 1 and multiplies by the per-skill price from
    /// LoadInfos: IDs {1, 4, 0, 7} at a price of 50 give 2 × 50 = 100. It reads riftPlayer, so
    /// GetRiftPlayer must have completed first.
    /// </summary>
    public int ResetCost
    {
        get
        {
            int nbSkills = 0;
            foreach (int skillID in riftPlayer.UnlockedSkillsIDs)
            {
                if (skillID > 0 && skillID != 1)
                {
                    nbSkills += 1;
                }
            }
            return resetClintzPerSkill * nbSkills;
        }
    }
    /// <summary>
    /// This value and the two below are set only by LoadInfos (nbFightsBeforeIncrease,
    /// increaseValue, multiplierPrismaticMode) and read 0 until it completes.
    /// </summary>
    private int nbStageFightsDamageIncreaseFloor;
    public int NbStageFightsDamageIncreaseFloor
    {
        get { return nbStageFightsDamageIncreaseFloor; }
    }
    private int percentageDamageIncrease;
    public int PercentageDamageIncrease
    {
        get { return percentageDamageIncrease; }
    }
    private int multiplierPrismaticMode;
    public int MultiplierPrismaticMode
    {
        get
        {
            return multiplierPrismaticMode;
        }
    }

    public List<int> AlreadyPlayedDialogs
    {
        get { return alreadyPlayedDialogs; }
    }

    /// <summary>
    /// The getter hands out this same list object, so changes made through AlreadyPlayedDialogs
    /// persist here; this class never clears it.
    /// </summary>
    private List<int> alreadyPlayedDialogs = new List<int>();

    public RiftMng()
    {
        Instance = this;
    }

    /// <summary>
    /// Unlike create, forfeit and the end methods, this keeps any existing Rift object and updates
    /// it in place.
    /// </summary>
    public void LoadCurrentRift(Action onLoaded)
    {
        // Rifts need always to be fetched from server, as they are modified on the server only anytime
        RiftHandler.GetRift((Data data) => {
            UpdateRiftData(data);
            if(onLoaded != null)
            {
                onLoaded();
            }
        });
    }
    /// <summary>
    /// Applies Data obtained outside these request methods through the same create-or-update path
    /// as a server response.
    /// </summary>
    public void AdoptServerState(Data data)
    {
        UpdateRiftData(data);
    }

    /// <summary>
    /// onFailed runs here when matchmaking refuses and is also handed to StartRift, so it covers a
    /// failed request too; onCreated runs only after the new state is stored.
    /// </summary>
    public void CreateNewRift(Action onCreated, Action onFailed = null)
    {
        // Creating a rift means starting matchmaking: refuse cleanly while a queue is active
        if (MatchmakingMng.RefuseIfInQueue())
        {
            if (onFailed != null)
            {
                onFailed();
            }
            return;
        }
        RiftHandler.StartRift((Data data) => {
            // Dropping the old Rift makes UpdateRiftData construct a fresh one from this response
            // rather than calling SetData on the previous rift.
            currentRift = null;
            UpdateRiftData(data);
            if (onCreated != null)
            {
                onCreated();
            }
        }, onFailed);
    }
    public void ForfeitCurrentRift(Action onForfeited)
    {
        RiftHandler.ForfeitRift((Data data) => {
            // Same reset as CreateNewRift, so the post-forfeit state lands in a new Rift object.
            currentRift = null;
            UpdateRiftData(data);
            if (onForfeited != null)
            {
                onForfeited();
            }
        });
    }
    public void EndRiftRest(Action onRestEnded)
    {
        RiftHandler.EndRiftRest((Data data) => {
            // Cleared for the same reason as in CreateNewRift: the response builds a new Rift.
            currentRift = null;
            UpdateRiftData(data);
            if (onRestEnded != null)
            {
                onRestEnded();
            }
        });
    }
    public void EndRiftShield(Action onShieldEnded)
    {
        RiftHandler.EndRiftShield((Data data) => {
            // Cleared so the response builds a new Rift, as in EndRiftRest.
            currentRift = null;
            UpdateRiftData(data);
            if (onShieldEnded != null)
            {
                onShieldEnded();
            }
        });
    }
    public void EndRiftTraining(Action onTrainingEnded)
    {
        RiftHandler.EndRiftTraining((Data data) => {
            // Cleared so the response builds a new Rift, as in EndRiftRest.
            currentRift = null;
            UpdateRiftData(data);
            if (onTrainingEnded != null)
            {
                onTrainingEnded();
            }
        });
    }
    /// <summary>
    /// The pick and skip methods share one pattern: positions pass to RiftHandler unchanged and the
    /// response updates the current Rift in place.
    /// </summary>
    public void PickRiftLeader(long cardPickedPos, long cardTargetedPos, Action onPickDone)
    {
        RiftHandler.PickLeader(cardPickedPos, cardTargetedPos, (Data data) => {
            UpdateRiftData(data);
            if (onPickDone != null)
            {
                onPickDone();
            }
        });
    }
    public void SkipPickRiftLeader(Action onSkipPickDone)
    {
        RiftHandler.SkipPickLeader((Data data) => {
            UpdateRiftData(data);
            if (onSkipPickDone != null)
            {
                onSkipPickDone();
            }
        });
    }
    public void PickRiftOculus(long cardPickedPos, long cardTargetedPos, Action onPickDone)
    {
        RiftHandler.PickOculus(cardPickedPos, cardTargetedPos, (Data data) => {
            UpdateRiftData(data);
            if (onPickDone != null)
            {
                onPickDone();
            }
        });
    }
    public void SkipPickRiftOculus(Action onSkipPickDone)
    {
        RiftHandler.SkipPickOculus((Data data) => {
            UpdateRiftData(data);
            if (onSkipPickDone != null)
            {
                onSkipPickDone();
            }
        });
    }
    public void PickRiftCard(long cardPickedPos, long cardTargetedPos, Action onPickDone)
    {
        RiftHandler.PickCard(cardPickedPos, cardTargetedPos, (Data data) => {
            UpdateRiftData(data);
            if (onPickDone != null)
            {
                onPickDone();
            }
        });
    }
    public void SkipPickRiftCard(Action onSkipPickDone)
    {
        RiftHandler.SkipPickCard((Data data) => {
            UpdateRiftData(data);
            if (onSkipPickDone != null)
            {
                onSkipPickDone();
            }
        });
    }
    /// <summary>
    /// onPickError goes straight to RiftHandler; on that path UpdateRiftData is not run here, so
    /// CurrentRift keeps its previous state.
    /// </summary>
    public void PickRiftPerk(long perkPickedPos, long cardTargetedPos, Action onPickDone, Action onPickError)
    {
        RiftHandler.PickPerk(perkPickedPos, cardTargetedPos, (Data data) => {
            UpdateRiftData(data);
            if (onPickDone != null)
            {
                onPickDone();
            }
        }, onPickError);
    }
    public void PlayRiftRound(Action<List<bool>, int> onFightDone)
    {
        // The round's results list and damage value reach the caller only after the returned Data
        // has been applied.
        RiftHandler.PlayRiftRound((Data data, List<bool> results, int damages) => {
            UpdateRiftData(data);
            if (onFightDone != null)
            {
                onFightDone(results, damages);
            }
        });
    }
    public void SwitchCards(long cardMovedPos, long cardTargetedPos, Action onSwitchDone)
    {
        RiftHandler.SwitchCards(cardMovedPos, cardTargetedPos, (Data data) => {
            UpdateRiftData(data);
            if (onSwitchDone != null)
            {
                onSwitchDone();
            }
        });
    }

    public void LoadInfos(Action onInfosLoaded)
    {
        // Everything is stored through UpdateInfos before onInfosLoaded runs, with the arguments
        // in the callback's order.
        RiftHandler.LoadInfos((List<RiftBonus> leaderBonuses, List<RiftFaction> factions, List<RiftAchievement> achievements, RiftSkill firstSkill, int resetCostPerSkill, int nbFightsBeforeIncrease, int increaseValue, int multiplierPrismaticMode) => {
            UpdateInfos(leaderBonuses, factions, achievements, firstSkill, resetCostPerSkill, nbFightsBeforeIncrease, increaseValue, multiplierPrismaticMode);
            if (onInfosLoaded != null)
            {
                onInfosLoaded();
            }
        });
    }

    public void PickStage(int stagePos, Action onPickStageDone)
    {
        RiftHandler.PickStage(stagePos, (Data data) => {
            UpdateRiftData(data);
            if (onPickStageDone != null)
            {
                onPickStageDone();
            }
        });
    }

    /// <summary>
    /// Only relays the rewards; currentRift is left as it was.
    /// </summary>
    public void EndRiftRun(Action<List<Reward>> onRiftRunEnded)
    {
        RiftHandler.EndRiftRun((List<Reward> rewards) => {
            if (onRiftRunEnded != null)
            {
                onRiftRunEnded(rewards);
            }
        });
    }

    public void GetRiftPlayer(Action onRiftPlayerLoaded)
    {
        // This is the only place the class replaces riftPlayer; ResetCost and both unlock checks
        // read what is stored here.
        RiftHandler.GetRiftPlayer((RiftPlayer rP) => {
            riftPlayer = rP;
            if (onRiftPlayerLoaded != null)
            {
                onRiftPlayerLoaded();
            }
        });
    }

    public void GetRanking(Action onRankingLoaded)
    {
        RiftHandler.GetRanking((Ranking r) => {
            ranking = r;
            if (onRankingLoaded != null)
            {
                onRankingLoaded();
            }
        });
    }

    /// <summary>
    /// Neither UnlockSkill nor ResetSkills touches riftPlayer in this class; GetRiftPlayer is what
    /// reloads it.
    /// </summary>
    public void UnlockSkill(int skillID, Action onSkillUnlocked)
    {
        RiftHandler.UnlockSkill(skillID, () => {
            if (onSkillUnlocked != null)
            {
                onSkillUnlocked();
            }
        });
    }
    public void ResetSkills(Action onSkillsReset)
    {
        RiftHandler.ResetSkills(() => {
            if (onSkillsReset != null)
            {
                onSkillsReset();
            }
        });
    }

    /// <summary>
    /// Later responses go through SetData on the same object, so references already taken from
    /// CurrentRift keep seeing new data.
    /// </summary>
    private void UpdateRiftData(Data data)
    {
        if (currentRift == null)
        {
            currentRift = new Rift(data);
        }
        else
        {
            currentRift.SetData(data);
        }
    }
    /// <summary>
    /// Each argument overwrites its field wholesale: the three lists, the first skill, the reset
    /// price per skill, the fight count before the damage increase, the increase percentage and the
    /// prismatic multiplier.
    /// </summary>
    private void UpdateInfos(List<RiftBonus> l, List<RiftFaction> f, List<RiftAchievement> a, RiftSkill fs, int rCPS, int nSFDIF, int pDI, int mPM)
    {
        leaderBonuses = l;
        factions = f;
        achievements = a;
        firstSkill = fs;
        resetClintzPerSkill = rCPS;
        nbStageFightsDamageIncreaseFloor = nSFDIF;
        percentageDamageIncrease = pDI;
        multiplierPrismaticMode = mPM;
    }
    
    /// <summary>
    /// Linear scan returning the first faction with that ID, or null when none matches; factions is
    /// set by LoadInfos, which must have completed.
    /// </summary>
    public RiftFaction GetFaction(int id)
    {
        foreach (RiftFaction faction in factions)
        {
            if (faction.ID == id)
            {
                return faction;
            }
        }
        return null;
    }
    /// <summary>
    /// Same first-match scan over the LeaderBonuses list from LoadInfos; null when no ID matches.
    /// </summary>
    public RiftBonus GetLeaderBonus(int leaderID)
    {
        foreach (RiftBonus leaderBonus in leaderBonuses)
        {
            if (leaderBonus.ID == leaderID)
            {
                return leaderBonus;
            }
        }
        return null;
    }
    /// <summary>
    /// Same first-match scan over the Achievements list from LoadInfos; null when no ID matches.
    /// </summary>
    public RiftAchievement GetAchievement(int id)
    {
        foreach (RiftAchievement achievement in achievements)
        {
            if (achievement.ID == id)
            {
                return achievement;
            }
        }
        return null;
    }

    /// <summary>
    /// False until GetRiftPlayer has stored a player; after that it checks membership of the skill
    /// ID supplied by RiftConfig.
    /// </summary>
    public bool IsExplorerTabUnlocked()
    {
        if (riftPlayer == null)
        {
            return false;
        }
        return riftPlayer.UnlockedSkillsIDs.Contains(RiftConfig.GetExplorationTabUnlockSkillID());
    }
    public bool IsLeaderPowerIncreaseUnlocked()
    {
        if (riftPlayer == null)
        {
            return false;
        }
        return riftPlayer.UnlockedSkillsIDs.Contains(RiftConfig.GetLeaderPowerSkillID());
    }
}
