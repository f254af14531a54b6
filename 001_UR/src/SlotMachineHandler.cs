/*
 * Wraps the slot machine server calls: the list of allowed bets, a spin, and the happy-hour state.
 * Each handler parses its response into model objects and hands them to the caller's callback.
 * GetSlotMachineData and GetHappyHour drop API errors silently without calling back.
 * SpinSlotMachine shows a popup on an API error and calls failedCallback, and also calls it on a
 * transport failure. The last happy-hour response is kept in a static field that HappyHourOpen
 * reads; until one arrives, HappyHourOpen falls back to a client parameter flag.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using DG.Tweening;

public class SlotMachineHandler
{
    /// <summary>
    /// Null until GetHappyHour gets a successful response; from then on it holds the most recent
    /// one.
    /// </summary>
    private static TempleHappyHour lastHappyHour = null;


    public static void GetSlotMachineData(Action<List<int>> callback)
    {
        APICall apiCall = new APICall("slotmachine.get");

        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                // On an API error the callback is never invoked.
                return;
            }

            if (callback != null)
            {
                List<int> bets = new List<int>();

                foreach (object bet in data.Get("bets") as List<object>)
                {
                    // JSON numbers can arrive as any numeric type, so each one is converted to
                    // int.
                    bets.Add(Convert.ToInt32(bet));
                }

                callback(bets);
            }
        });
    }


    public static void SpinSlotMachine(int bet, Action<List<SlotSpin>, int, List<Reward>> callback, Action failedCallback)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("bet", bet);

        APICall apiCall = new APICall("slotmachine.spin", parameters);

        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                // Only the first error's message is shown.
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, false);

                if (failedCallback != null)
                {
                    failedCallback();
                }

                return;
            }

            List<SlotSpin> spins = new List<SlotSpin>();

            foreach (object spin in data.Get("spins") as List<object>)
            {
                spins.Add(new SlotSpin(new Data(spin)));
            }


            // Stays 0 when the response has no totalClintz.
            int totalClintz = 0;

            if (data.Exist("totalClintz"))
            {
                 totalClintz = data.Get<int>("totalClintz");
            }


            if (data.Exist("player"))
            {
                // The player is updated before the callback runs, so the callback already sees the
                // new player state.
                PlayerMng.Instance.UpdatePlayer(new Data(data.Get("player")));
            }


            // Stays null when the response has no "rewards" key. It is an empty list only if the
            // key is present with no entries.
            List<Reward> rewards = null;

            if (data.Exist("rewards"))
            {
                rewards = new List<Reward>();

                foreach (object reward in data.Get("rewards") as List<object>)
                {
                    rewards.Add(new Reward(new Data(reward)));
                }
            }


            if (callback != null)
            {
                callback(spins, totalClintz, rewards);
            }
        }, (string fail) =>
        {
            // Transport failures reach failedCallback without a popup.
            if (failedCallback != null)
            {
                failedCallback();
            }
        });
    }

    public static bool HappyHourOpen
    {
        get
        {
            if (lastHappyHour != null)
            {
                // Open means state "open" and either no end time (EndsAt 0 or less) or an end
                // after Now. For example, EndsAt 1000 with Now 900 is open, and with Now 1000 it
                // is closed. Now is the value from the cached response, so this does not advance
                // on its own.
                return lastHappyHour.State == "open" && (lastHappyHour.EndsAt <= 0 || lastHappyHour.EndsAt > lastHappyHour.Now);
            }

            // Used only before any happy-hour response has arrived. It is false while GameMng or
            // its client parameters are not set.
            return GameMng.Instance != null && GameMng.Instance.ClientParameters != null && GameMng.Instance.ClientParameters.TempleHappyHourOpen;
        }
    }


    public static void GetHappyHour(Action<TempleHappyHour> callback)
    {
        APICall apiCall = new APICall("slotmachine.happyHour");

        API.DoSingleApiCall(apiCall, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                return;
            }

            // The cache is updated before the callback, so HappyHourOpen already reflects the new
            // data inside it.
            lastHappyHour = new TempleHappyHour(data);

            if (callback != null)
            {
                callback(lastHappyHour);
            }
        });
    }
}
