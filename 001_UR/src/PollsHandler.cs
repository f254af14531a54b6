/*
 * Fetches the lobby poll and sends votes through API, and turns each successful response into a
 * Poll via Poll.From. Each call has two failure paths: response errors, whose first message is
 * passed on, and the third APICall argument, whose string goes to the same error callback. Poll
 * and PollAnswer copy their fields out of the raw response dictionary with BreakingPointMng
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Appels API des sondages de la bannière du lobby.
/// </summary>
public static class PollsHandler
{
    /// <summary>
    /// Le sondage en cours, ou null s'il n'y en a pas. Une réponse sans objet poll
    /// est un "pas de sondage", pas une erreur.
    /// </summary>
    public static void Get(Action<Poll> onLoaded, Action<string> onError = null)
    {
        API.DoSingleApiCall(new APICall("polls.get", null,
            (data, errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    onError?.Invoke(errors.Errors[0].Message);
                    return;
                }
                // Poll.From returns null when the response carries no poll object, so onLoaded
                // receives null when no poll is running.
                onLoaded?.Invoke(Poll.From(data));
            },
            err => onError?.Invoke(err)));
    }

    public static void Vote(int answerId, Action<Poll> onVoted, Action<string> onRefused)
    {
        var parameters = new Dictionary<string, object>
        {
            { "answerId", answerId }
        };
        API.DoSingleApiCall(new APICall("polls.vote", parameters,
            (data, errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    onRefused?.Invoke(errors.Errors[0].Message);
                    return;
                }
                // The vote response is parsed the same way as Get's, so onVoted may receive null
                // if it has no poll object.
                onVoted?.Invoke(Poll.From(data));
            },
            err => onRefused?.Invoke(err)));
    }
}

public class Poll
{
    /// <summary>
    /// These are the values compared against State. Only VOTED and CLOSED make ShowsResults true.
    /// </summary>
    public const string OPEN = "open";
    public const string VOTED = "voted";
    public const string CLOSED = "closed";
    public const string LEVEL_TOO_LOW = "levelTooLow";

    public int ID;
    public int MinLevel;
    public int TotalVotes;
    public string Title;
    public string Question;
    public string State;
    public long StartTime;
    public long EndTime;
    public bool IsOver;
    public List<int> BackgroundClanIds = new List<int>();
    public List<PollAnswer> Answers = new List<PollAnswer>();

    public bool ShowsResults => State == VOTED || State == CLOSED;

    /// <summary>
    /// Pas de clé "poll" : pas de sondage.
    /// </summary>
    public static Poll From(Data data)
    {
        // A null Data, or a "poll" value that is not a dictionary, also yields null.
        if (data == null || data.IsNull()) return null;
        object raw = data.Exist("poll") ? data.Get("poll") : null;
        if (!(raw is Dictionary<string, object> d)) return null;
        return new Poll(d);
    }

    public Poll(Dictionary<string, object> d)
    {
        // The Int helper's result is cast to int for ID, MinLevel and TotalVotes, but stored
        // directly in the long time fields.
        ID = (int)BreakingPointMng.Int(d, "id");
        Title = BreakingPointMng.Str(d, "title");
        Question = BreakingPointMng.Str(d, "question");
        StartTime = BreakingPointMng.Int(d, "startTime");
        EndTime = BreakingPointMng.Int(d, "endTime");
        IsOver = BreakingPointMng.Bool(d, "isOver");
        State = BreakingPointMng.Str(d, "state");
        MinLevel = (int)BreakingPointMng.Int(d, "minLevel");
        TotalVotes = (int)BreakingPointMng.Int(d, "totalVotes");

        // Clan IDs that Convert.ToInt32 rejects are skipped silently. A missing or non-list value
        // leaves the list empty.
        if (d.TryGetValue("backgroundClanIds", out object clans) && clans is List<object> clanList)
            foreach (object c in clanList)
                try { BackgroundClanIds.Add(Convert.ToInt32(c)); } catch { }

        // Only dictionary entries become answers; anything else is ignored, and server order is
        // kept.
        if (d.TryGetValue("answers", out object a) && a is List<object> list)
            foreach (object o in list)
                if (o is Dictionary<string, object> answer)
                    Answers.Add(new PollAnswer(answer));
    }
}

public class PollAnswer
{
    public int ID;
    public int CharacterId;
    public string Label;
    /// <summary>
    /// Votes and Share stay null when their key is missing or null, which keeps "not sent" distinct
    /// from zero.
    /// </summary>
    public int? Votes;
    public float? Share;
    public bool IsMine;

    public PollAnswer(Dictionary<string, object> d)
    {
        ID = (int)BreakingPointMng.Int(d, "id");
        CharacterId = (int)BreakingPointMng.Int(d, "characterId");
        Label = BreakingPointMng.Str(d, "label");
        IsMine = BreakingPointMng.Bool(d, "isMine");
        if (d.TryGetValue("votes", out object v) && v != null)
            Votes = (int)BreakingPointMng.Int(d, "votes");
        if (d.TryGetValue("share", out object s) && s != null)
        {
            // Parsed with the invariant culture, so 0.5 reads the same whatever the device locale.
            // A failed conversion leaves Share null.
            try { Share = Convert.ToSingle(s, CultureInfo.InvariantCulture); } catch { }
        }
    }
}
