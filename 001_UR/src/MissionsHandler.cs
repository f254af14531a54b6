/*
 * Wraps the mission and season API calls. Each static method builds an APICall from a call name
 * and parameters, then queues it through API. The response callback turns the returned entries
 * into model objects such as PlayerMission, SeasonLevel or Reward, and passes them to a callback
 * supplied by the caller. No state is kept between calls, and each method allocates its result
 * collections fresh. LoadReachLevelReward does not call the API itself: it filters the list that
 * LoadLevelsMissions returns. GetLevels and the two season-level reward methods show the first API
 * error in a popup and return without invoking their callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Handler Missions en charge de traiter les appels a API
/// </summary>
public class MissionsHandler : MonoBehaviour
{
    /// <summary>
    /// Appel à l'API renvoyant les missions rangées par categorie
    /// </summary>
    public static void LoadMissions(Action<Dictionary<int, List<PlayerMission>>> onMissionsLoaded, bool priority = false)
    {
        // Keyed by the mission's category ID, and each value keeps that category's missions in
        // server order. For example, missions with categories 3, 1, 3 give {3: [first, third], 1:
        // [second]}.
        Dictionary<int, List<PlayerMission>> missions = new Dictionary<int, List<PlayerMission>>();

        // The lambda runs only when the response arrives, which is after LoadMissions has already
        // returned.
        APICall apiCall = new APICall("missions.playerMissions", new Dictionary<string, object>() { { "group", "all" } }, (data, errors) =>
        {
            //On récupère toutes les missions
            if (data.Exist("missions"))
            {
                foreach (object o in (data.Get("missions") as List<object>))
                {
                    PlayerMission mission = new PlayerMission(new Data(o));
                    // The first mission of a category creates that category's list, and later ones
                    // are appended to it.
                    if (missions.ContainsKey(mission.Mission.CategoryID))
                    {
                        missions[mission.Mission.CategoryID].Add(mission);
                    }
                    else
                    {
                        List<PlayerMission> list = new List<PlayerMission>();
                        list.Add(mission);
                        missions.Add(mission.Mission.CategoryID, list);
                    }
                }
            }

            // The callback still fires when the response has no "missions" key, and then receives
            // an empty dictionary.
            if (onMissionsLoaded != null)
            {
                onMissionsLoaded(missions);
            }
        });

        // Only the dispatch path depends on priority; the request and its callback are identical
        // either way.
        if (priority)
        {
            API.DoPriorityApiCall(apiCall);
        }
        else
        {
            API.DoSingleApiCall(apiCall);
        }
    }

    /// <summary>
    /// Appel à l'API renvoyant tous les objectifs reach_level qui ont des rewards non claim
    /// </summary>
    public static void LoadLevelsMissions(Action<List<PlayerMission>> onMissionsLoaded)
    {
        // A flat list in server order with no grouping. It stays empty when the response has no
        // "missions" key, and the callback is still invoked.
        List<PlayerMission> missions = new List<PlayerMission>();

        // Sends the same "all" group parameter as LoadMissions, but to "missions.reachLevel", and
        // always through the non-priority path.
        API.DoSingleApiCall(new APICall("missions.reachLevel", new Dictionary<string, object>() { { "group", "all" } }, (data, errors) =>
        {
            //On récupère toutes les missions
            if (data.Exist("missions"))
            {
                foreach (object o in (data.Get("missions") as List<object>))
                {
                    PlayerMission mission = new PlayerMission(new Data(o));
                    missions.Add(mission);
                }
            }

            if (onMissionsLoaded != null)
            {
                onMissionsLoaded(missions);
            }
        }));
    }

    /// <summary>
    /// Renvoit le rewards de la mission avec le quantity donné
    /// </summary>
    public static void LoadReachLevelReward(int level, Action<PlayerMission> onLoaded)
    {
        // Reuses LoadLevelsMissions for the request and only scans its result here, so the
        // filtering below happens client-side.
        MissionsHandler.LoadLevelsMissions((missions) =>
        {
            PlayerMission RLMission = null;
            if (missions != null)
            {
                foreach (PlayerMission mission in missions)
                {
                    // The first mission in server order wins if it is done, has a Mission whose
                    // Quantity equals level, and carries at least one prize. For level 5, a done
                    // mission with Quantity 5 but an empty MissionPrizes is skipped. If nothing
                    // matches, onLoaded receives null.
                    if (mission.IsDone && mission.Mission != null && mission.Mission.Quantity == level && mission.MissionPrizes != null && mission.MissionPrizes.Count > 0)
                    {
                        RLMission = mission;
                        break;
                    }
                }
            }
            if (onLoaded != null)
            {
                onLoaded(RLMission);
            }
        });
    }

    /// <summary>
    /// Each value is built only when its own key is present in the response. Either one can
    /// therefore reach the callback as null, independently of the other.
    /// </summary>
    public static void LoadSeasonInfos(Action<MissionSeason, SeasonPlayer> onSeasonInfosLoaded)
    {
        API.DoSingleApiCall(new APICall("missions.seasonData", null, (data, errors) =>
        {
            MissionSeason missionSeason = null;
            SeasonPlayer seasonPlayer = null;
            if (data.Exist("missionSeason"))
            {
                missionSeason = new MissionSeason(new Data(data.Get("missionSeason")));
            }

            if (data.Exist("seasonPlayer"))
            {
                seasonPlayer = new SeasonPlayer(new Data(data.Get("seasonPlayer")));
            }

            if (onSeasonInfosLoaded != null)
            {
                onSeasonInfosLoaded(missionSeason, seasonPlayer);
            }
        }));
    }

    public static void GetLevels(Action<List<SeasonLevel>> onLoaded)
    {
        API.DoSingleApiCall(new APICall("missions.levels", null, (data, errors) =>
        {
            // On error, the first message is shown and onLoaded is never called.
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
                return;
            }            

            List<SeasonLevel> seasonLevels = new List<SeasonLevel>();
            // Each entry of "levels" becomes a SeasonLevel, keeping server order.
            foreach (object o in (data.Get("levels") as List<object>))
            {
                seasonLevels.Add(new SeasonLevel(new Data(o)));
            }

            if (onLoaded != null)
            {
                onLoaded(seasonLevels);
            }
        }));
    }

    /// <summary>
    /// Claim All les rewards du niveau donné
    /// </summary>
    public static void ClaimSeasonLevelReward(SeasonLevel level, Action<List<Reward>> onClaimed)
    {
        // The tap is recorded before the request is sent, so it counts attempts rather than
        // successful claims.
        Telemetry.Tap("mission_claim", level?.ID.ToString());
        // Only the level's ID is sent. The "rewards" list in the response is converted to Reward
        // objects for onClaimed.
        APICall apiCall = new APICall("missions.claim", new Dictionary<string, object>() { { "id", level.ID } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
                return;
            }

            List<Reward> rewards = new List<Reward>();
            foreach (object o in (data.Get("rewards") as List<object>))
            {
                rewards.Add(new Reward(new Data(o)));
            }

            if (onClaimed != null)
            {
                onClaimed(rewards);
            }
        });
        // This only queues the request; onClaimed runs later from the response callback.
        API.DoSingleApiCall(apiCall);
    }

    /// <summary>
    /// récupère les rewards et les descriptions associées au niveau donné
    /// </summary>
    public static void GetSeasonLevelReward(SeasonLevel level, Action<List<Reward>, List<string>> onClaimed)
    {
        // Reads the level's rewards and their descriptions from "missions.levelRewards". The
        // callback parameter named onClaimed receives both lists.
        var apiCall = new APICall("missions.levelRewards", new Dictionary<string, object>() { { "id", level.ID } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
                return;
            }

            List<Reward> rewards = new List<Reward>();
            // A missing "rewards" key gives an empty list, and the callback is still invoked.
            if (data.Exist("rewards"))
            {
                foreach (object o in (data.Get("rewards") as List<object>))
                {
                    rewards.Add(new Reward(new Data(o)));
                }
            }

            List<string> rewardsDescriptions = new List<string>();
            // Descriptions are read only when the value is present and is not a plain string. A
            // string value leaves the list empty.
            if (data.Exist("rewardsDescription") && data.Get("rewardsDescription").GetType() != typeof(string))
            {
                rewardsDescriptions = new List<string>();
                foreach (object o in (data.Get("rewardsDescription") as List<object>))
                {
                    // Each description goes through BradaRio.GenerateLinksWithTag before display.
                    rewardsDescriptions.Add(BradaRio.GenerateLinksWithTag(o.ToString()));
                }
            }

            // Both lists are non-null when passed to the callback, though either may be empty.
            if (onClaimed != null)
            {
                onClaimed(rewards, rewardsDescriptions);
            }
        });
        API.DoSingleApiCall(apiCall);
    }
}
