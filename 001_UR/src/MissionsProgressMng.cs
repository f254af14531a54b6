/*
 * Fetches the player's suggested missions and the missions that have progressed, then shows the
 * progress notices one at a time. LoadObjectives replaces the objectives list.
 * LoadMissionsProgress waits while rewards or certain fight steps are on screen, then updates the
 * black-market flag and raises its event. It queues missions according to the player's setting and
 * asks for a contract refresh when a finished mission is a contract task.
 * ShowNextProgressedMission takes the head of the queue only when no notice or reward screen is
 * open.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class MissionsProgressMng : MonoBehaviour
{
    public static MissionsProgressMng Instance;

    /// <summary>
    /// Values of the player's missions-progress setting: every progressed mission, only finished
    /// ones, or none.
    /// </summary>
    public const int SETTING_ALL = 0;
    public const int SETTING_FINISHED = 1;
    public const int SETTING_NONE = 2;

    /// <summary>
    /// First-in, first-out queue of missions waiting for a notice. LoadMissionsProgress fills it,
    /// and each ShowNextProgressedMission call removes at most one entry.
    /// </summary>
    List<PlayerMission> progressedMissionsQueue = new List<PlayerMission>();

    List<PlayerMission> objectives = new List<PlayerMission>();
    public List<PlayerMission> Objectives
    {
        get { return objectives; }
    }

    /// <summary>
    /// True when the last successful progress answer listed at least one black market.
    /// </summary>
    bool isBMRunning;
    public bool IsBMRunning { get { return isBMRunning; } }

    /// <summary>
    /// Raised after every successful progress answer, whether or not the flag changed.
    /// </summary>
    public static event Action BMProgressChanged;

    public MissionsProgressMng()
    {
        Instance = this;
    }

    public void LoadObjectives(GameObject caller, Action onObjectivesLoaded)
    {
        API.DoSingleApiCall(new APICall("missions.suggested",
            null,
            (data, errors) =>
            {
                //check errors
                if (errors != null && errors.HasErrors())
                {
                    // On error the old objectives stay and the callback is not called.
                    return;
                }

                //load suggested
                if (data.Exist("missions") && data.Get("missions") is List<object>)
                {
                    // Replaced only when the answer holds a list; otherwise the old list stays,
                    // but the callback still runs.
                    objectives = new List<PlayerMission>();
                    foreach (object playerMissionObj in data.Get<List<object>>("missions"))
                    {
                        PlayerMission pm = new PlayerMission(new Data(playerMissionObj));
                        objectives.Add(pm);
                    }
                }

                // The callback also needs a non-null caller before it runs.
                if (caller != null && onObjectivesLoaded != null)
                {
                    onObjectivesLoaded();
                }
            },
            null));
    }

    public void LoadMissionsProgress()
    {
            if (!Views.Pass.IsFeatureUnlocked(PassFeature.MISSIONS))
            {
                return;
            }

            // Checks again every second while rewards are shown, or while the battle is at
            // play_card with a card on the board, at versus, or at post_round.
            if (Views.Rewards.RewardsShown || (BattleMng.Presentation.SceneOpen && (BattleMng.FightStep.Equals("play_card") && BattleMng.Presentation.CardOnBoard || BattleMng.FightStep.Equals("versus") || BattleMng.FightStep.Equals("post_round"))))
            {
                LeanTween.delayedCall(1f, () => LoadMissionsProgress());
                return;
            }

            API.DoSingleApiCall(new APICall("missions.progressed",
                null,
                (data, errors) =>
                {
                    //check errors
                    if (errors != null && errors.HasErrors())
                    {
                        return;
                    }

                    // Reset before the check, so an answer with no black markets clears the flag.
                    isBMRunning = false;
                    if (data.Exist("blackMarkets") && data.Get<List<object>>("blackMarkets").Count > 0)
                    {
                        isBMRunning = true;
                    }
                    BMProgressChanged?.Invoke();

                    bool refreshContracts = false;
                    // For SETTING_ALL every mission is queued, for SETTING_FINISHED only done
                    // ones, and for SETTING_NONE none. The contract check runs for every mission
                    // whatever the setting.
                    foreach (object playerMissionObj in data.Get<List<object>>("missions"))
                    {
                        PlayerMission pm = new PlayerMission(new Data(playerMissionObj));
                        if (pm.IsDone && pm.Mission != null && ContractHandler.IsTask(pm.Mission.ID))
                        {
                            refreshContracts = true;
                        }
                        if (SettingsMng.Instance.CurrentMissionsProgressIndex != SETTING_NONE)
                        {
                            if (SettingsMng.Instance.CurrentMissionsProgressIndex == SETTING_ALL || pm.IsDone)
                            {
                                progressedMissionsQueue.Add(pm);
                            }
                        }
                    }

                    if (refreshContracts)
                    {
                        ContractHandler.Refresh(null);
                    }
                    // Starts draining the queue; if a notice is already open, nothing more happens
                    // here.
                    ShowNextProgressedMission();
                },
                null));
    }

    public void ShowNextProgressedMission()
    {
        if (progressedMissionsQueue.Count < 1)
        {
            return;
        }

        // Only one notice at a time; nothing is scheduled here, so a later call is needed for the
        // next one.
        if (Views.Rewards.ProgressedMissionShown)
        {
            return;
        }

        if (Views.Rewards.RewardsShown)
        {
            // Checks again every second until the rewards screen closes.
            LeanTween.delayedCall(1f, () => ShowNextProgressedMission());
            return;
        }

        // The head entry is shown and then removed from the queue.
        Views.Rewards.ShowProgressedMission(progressedMissionsQueue[0]);
        progressedMissionsQueue.RemoveAt(0);
    }
}
