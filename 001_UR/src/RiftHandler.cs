/*
 * Wraps each rift server call in an API call. Its callback unwraps the payload from a "rift" key
 * when there is one. Moves go through Move, whose failure path ends in Resync: Resync calls
 * GetRift and hands the answer to RiftMng.AdoptServerState. The read calls GetRift, GetRiftPlayer
 * and GetRanking drop errors silently, while LoadInfos shows the error but does not resync. List
 * fields are read leniently: a missing key, or one that is not a list, gives an empty list.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The rift API calls. A refused move shows the server's message, raises CallFailed so the scene
/// gives the controls back, then fetches the rift again and raises StateResynced once the server's
/// state is adopted.
/// </summary>
public class RiftHandler
{
    public static event Action CallFailed;
    public static event Action StateResynced;

    /// <summary>
    /// Returns the nested "rift" object when there is one and the whole response otherwise, so
    /// callers get the rift in either shape.
    /// </summary>
    static Data RiftData(Data data) { return data.Exist("rift") ? data.GetData("rift") : data; }

    /// <summary>
    /// On success, cb gets the unwrapped rift. On failure cb is never called; the caller learns of
    /// the refusal only through CallFailed, onError, or the later StateResynced.
    /// </summary>
    static void Move(string call, Dictionary<string, object> parameters, Action<Data> cb, Action onError = null)
    {
        API.DoSingleApiCall(new APICall(call, parameters, new Action<Data, ErrorsData>((data, errors) =>
        {
            // Only the first error's message is shown. After that come, in this order, CallFailed,
            // the caller's onError, and then the resync request.
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                if (CallFailed != null) CallFailed();
                if (onError != null) onError();
                Resync();
                return;
            }
            if (cb != null) cb(RiftData(data));
        })));
    }

    static void Resync()
    {
        // When this get fails, GetRift drops the error, so neither AdoptServerState nor
        // StateResynced happens after the refused move.
        GetRift(data => {
            // When RiftMng.Instance is null, the state is not adopted but StateResynced is still
            // raised.
            if (RiftMng.Instance != null) RiftMng.Instance.AdoptServerState(data);
            if (StateResynced != null) StateResynced();
        });
    }

    /// <summary>
    /// Sends both positions as long under pickedPos and targetedPos. SwitchCards reuses this, so
    /// its moved card is sent as pickedPos.
    /// </summary>
    static Dictionary<string, object> Positions(long picked, long targeted)
    {
        return new Dictionary<string, object>() { { "pickedPos", picked }, { "targetedPos", targeted } };
    }

    public static void GetRift(Action<Data> cb)
    {
        API.DoSingleApiCall(new APICall("rifts.get", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            // Errors are dropped with no popup and no callback, so a caller waiting on cb gets
            // nothing.
            if (errors != null && errors.HasErrors()) return;
            if (cb != null) cb(RiftData(data));
        })));
    }

    /// <summary>
    /// Only StartRift and PickPerk pass an onError. Every other move relies on CallFailed alone to
    /// tell the scene it failed.
    /// </summary>
    public static void StartRift(Action<Data> cb, Action onFailed) { Move("rifts.start", null, cb, onFailed); }
    public static void ForfeitRift(Action<Data> cb) { Move("rifts.forfeit", null, cb); }
    public static void EndRiftRest(Action<Data> cb) { Move("rifts.endRest", null, cb); }
    public static void EndRiftShield(Action<Data> cb) { Move("rifts.endShield", null, cb); }
    public static void EndRiftTraining(Action<Data> cb) { Move("rifts.endTraining", null, cb); }
    public static void PickLeader(long picked, long targeted, Action<Data> cb) { Move("rifts.pickLeader", Positions(picked, targeted), cb); }
    public static void SkipPickLeader(Action<Data> cb) { Move("rifts.skipPickLeader", null, cb); }
    public static void PickOculus(long picked, long targeted, Action<Data> cb) { Move("rifts.pickOculus", Positions(picked, targeted), cb); }
    public static void SkipPickOculus(Action<Data> cb) { Move("rifts.skipPickOculus", null, cb); }
    public static void PickCard(long picked, long targeted, Action<Data> cb) { Move("rifts.pickCard", Positions(picked, targeted), cb); }
    public static void SkipPickCard(Action<Data> cb) { Move("rifts.skipPickCard", null, cb); }
    public static void PickPerk(long picked, long targeted, Action<Data> cb, Action onError) { Move("rifts.pickPerk", Positions(picked, targeted), cb, onError); }
    public static void SwitchCards(long moved, long targeted, Action<Data> cb) { Move("rifts.switchCards", Positions(moved, targeted), cb); }
    /// <summary>
    /// The stage position is sent as an int, while the pick and switch calls send longs.
    /// </summary>
    public static void PickStage(int stagePos, Action<Data> cb) { Move("rifts.pickStage", new Dictionary<string, object>() { { "stagePos", stagePos } }, cb); }

    /// <summary>
    /// The round's results (one per board position, true when the player's card won) and the
    /// damage dealt come with the new rift.
    /// </summary>
    public static void PlayRiftRound(Action<Data, List<bool>, int> cb)
    {
        // The results keep the server's order. A missing or non-list value gives an empty list.
        // Convert.ToBoolean accepts bools and numbers, where any non-zero number is true.
        Move("rifts.playRound", null, data => {
            List<bool> results = new List<bool>();
            if (data.Exist("results") && data.Get("results") is List<object>)
                foreach (object o in (List<object>)data.Get("results")) results.Add(Convert.ToBoolean(o));
            if (cb != null) cb(data, results, data.Get<int>("damages"));
        });
    }

    public static void EndRiftRun(Action<List<Reward>> cb)
    {
        // A missing or non-list "rewards" gives an empty list, so cb always gets a list.
        Move("rifts.endRun", null, data => {
            List<Reward> rewards = new List<Reward>();
            if (data.Exist("rewards") && data.Get("rewards") is List<object>)
                foreach (object o in (List<object>)data.Get("rewards")) rewards.Add(new Reward(new Data(o)));
            if (cb != null) cb(rewards);
        });
    }

    /// <summary>
    /// The ints passed to cb are, in order: resetCostPerSkill, nbStageFightsDamageIncreaseFloor,
    /// percentageDamageIncrease and multiplierPrismaticMode. firstSkill is null when it is absent.
    /// </summary>
    public static void LoadInfos(Action<List<RiftBonus>, List<RiftFaction>, List<RiftAchievement>, RiftSkill, int, int, int, int> cb)
    {
        API.DoSingleApiCall(new APICall("rifts.infos", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            // On error, LoadInfos shows the popup but raises no event, starts no resync and never
            // calls cb.
            if (errors != null && errors.HasErrors()) {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }
            // Unlike the move calls, these keys are read from the root of the response, with no
            // "rift" unwrapping.
            List<RiftBonus> bonuses = List(data, "leaderBonuses", o => new RiftBonus(new Data(o)));
            List<RiftFaction> factions = List(data, "factions", o => new RiftFaction(new Data(o)));
            List<RiftAchievement> achievements = List(data, "achievements", o => new RiftAchievement(new Data(o)));
            RiftSkill firstSkill = data.Exist("firstSkill") ? new RiftSkill(data.GetData("firstSkill")) : null;
            if (cb != null) cb(bonuses, factions, achievements, firstSkill, data.Get<int>("resetCostPerSkill"),
                data.Get<int>("nbStageFightsDamageIncreaseFloor"), data.Get<int>("percentageDamageIncrease"), data.Get<int>("multiplierPrismaticMode"));
        })));
    }

    /// <summary>
    /// Builds the list with build from data[key], or returns a new empty list when the key is
    /// missing or not a List&lt;object&gt;; the result is never null.
    /// </summary>
    static List<T> List<T>(Data data, string key, Converter<object, T> build)
    {
        return data.Exist(key) && data.Get(key) is List<object> ? ((List<object>)data.Get(key)).ConvertAll(build) : new List<T>();
    }

    public static void GetRiftPlayer(Action<RiftPlayer> cb)
    {
        API.DoSingleApiCall(new APICall("rifts.player", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) return;
            // Unwraps a nested "riftPlayer" the same way RiftData unwraps "rift", and otherwise
            // reads the player from the root.
            if (cb != null) cb(new RiftPlayer(data.Exist("riftPlayer") ? data.GetData("riftPlayer") : data));
        })));
    }

    public static void GetRanking(Action<Ranking> cb)
    {
        API.DoSingleApiCall(new APICall("rifts.ranking", null, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors != null && errors.HasErrors()) return;
            if (cb != null) cb(new Ranking(data.Exist("ranking") ? data.GetData("ranking") : data));
        })));
    }

    /// <summary>
    /// The server's answer is discarded and cb gets no data, so the skills and points it changed
    /// must be read again through GetRiftPlayer.
    /// </summary>
    public static void UnlockSkill(int skillID, Action cb) { Move("rifts.unlockSkill", new Dictionary<string, object>() { { "skillID", skillID } }, data => { if (cb != null) cb(); }); }
    public static void ResetSkills(Action cb) { Move("rifts.resetSkills", null, data => { if (cb != null) cb(); }); }
}
