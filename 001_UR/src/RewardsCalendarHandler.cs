using System;
using System.Collections.Generic;

/// <summary>
/// Handler Calendrier de l'avent en charge de traiter les appels a API
/// </summary>
public class RewardsCalendarHandler
{
    /// <summary>
    /// Appel à l'API renvoyant le calendrier de l'avent
    /// </summary>
    public static void GetCalendar(Action<List<RewardsCalendarDay>> onGet)
    {
        API.DoSingleApiCall(new APICall("advent.get", null, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message);
                return;
            }

            List<RewardsCalendarDay> days = new List<RewardsCalendarDay>();

            // A success response is assumed to contain "days".
            foreach (object o in (data.Get("days") as List<object>))
            {
                days.Add(new RewardsCalendarDay(new Data(o)));
            }

            if (onGet != null)
            {
                onGet(days);
            }
        }));
    }

    /// <summary>
    /// Appel à l'API permettant de réclamer les récompenses du jour du calendrier de l'avent
    /// </summary>
    public static void ClaimRewards(RewardsCalendarDay rCD, Action<List<Reward>> onGet)
    {
        // On error the popup is shown and onGet is not called. A success response is assumed to
        // contain "rewards".
        APICall apiCall = new APICall("advent.claim", new Dictionary<string, object>() { { "id", rCD.ID } }, (data, errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message);
                return;
            }

            List<Reward> rewards = new List<Reward>();

            foreach (object o in (data.Get("rewards") as List<object>))
            {
                rewards.Add(new Reward(new Data(o)));
            }

            if (onGet != null)
            {
                onGet(rewards);
            }
        });
        API.DoSingleApiCall(apiCall);
    }
}
