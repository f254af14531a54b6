using System;
using System.Collections.Generic;

/// <summary>
/// A battle as battles.status describes it. "round" counts the rounds the server has resolved;
/// LocalRound is the scene's own round, one ahead while a round is being played.
/// </summary>
public class Battle : ServerObject
{
    private long id;
    private int idBattleRule;
    private string status;
    private int round;
    private long dateCreation;
    private int idClanBg;
    private int idPlayerTurn;
    private int idAttacker;
    private bool isTeamBattle;
    private bool isExtraRound;
    private bool goToExtraRound;
    private int roundSecondsLeft = -1;
    private PlayerInBattle player;
    private PlayerInBattle opponent;
    private BattleWeather weather;
    private List<TutorialLine> tutorialDialogs;
    private Result result;
    private BattleConfig.GAMESTATUS gameStatus = BattleConfig.GAMESTATUS.STOP;

    public long ID { get { return id; } }
    public int BattleRuleID { get { return idBattleRule; } }
    public int Round { get { return round; } }
    public int LocalRound { get; set; }
    public long CreationTime { get { return dateCreation; } }
    public int ClanBgID { get { return idClanBg; } }
    public bool IsTeamBattle { get { return isTeamBattle; } }
    public int RoundSecondsLeft { get { return Math.Max(0, roundSecondsLeft); } }
    public bool HasServerRoundDeadline { get { return roundSecondsLeft >= 0; } }
    public PlayerInBattle Player { get { return player; } }
    public PlayerInBattle Opponent { get { return opponent; } }
    public BattleWeather BattleWeather { get { return weather; } }
    public List<TutorialLine> TutorialDialogs { get { return tutorialDialogs; } }
    public Result Result { get { return result; } }
    public BattleConfig.GAMESTATUS GameStatus { get { return gameStatus; } set { gameStatus = value; } }

    public Battle(Data data)
    {
        SetData(data);
        // The scene opens on the rounds already resolved; the new round handler steps to the next.
        LocalRound = round;
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("status", StringComparison.OrdinalIgnoreCase)) {
            gameStatus = BattleConfig.GetGameStatusFromString(value as string);
        } else if (key.Equals("player", StringComparison.OrdinalIgnoreCase)) {
            if (player == null) player = new PlayerInBattle(new Data(value)); else player.SetData(new Data(value));
        } else if (key.Equals("opponent", StringComparison.OrdinalIgnoreCase)) {
            if (opponent == null) opponent = new PlayerInBattle(new Data(value)); else opponent.SetData(new Data(value));
        } else if (key.Equals("weather", StringComparison.OrdinalIgnoreCase)) {
            weather = value is Dictionary<string, object> ? new BattleWeather(new Data(value)) : null;
        } else if (key.Equals("Tutorial", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            // StatusHandler copies the reply's tutorial lines under "Tutorial".
            tutorialDialogs = new List<TutorialLine>();
            foreach (object obj in (List<object>)value) {
                Data line = new Data(obj);
                tutorialDialogs.Add(new TutorialLine(tutorialDialogs.Count, line.Exist("dialog") ? line.Get<string>("dialog") : obj as string, new TutorialConfig.NPC()));
            }
        }

        base.SetSpecificData(key, value);
    }

    public bool IsPlayerTurn() { return player != null && idPlayerTurn == player.ID; }
    /// <summary>The attacker of the round is the fighter who plays first in it.</summary>
    public bool IsAttacker(bool isPlayer) { PlayerInBattle p = isPlayer ? player : opponent; return p != null && idAttacker == p.ID; }
    public bool IsExtraRound() { return isExtraRound; }
    public bool GoToExtraRound() { return goToExtraRound; }

    public bool HasPlayerPlayedThisRound() { return GetCardPlayedInRound(player, LocalRound - 1) != null; }
    public bool HasOpponentPlayedThisRound() { return GetCardPlayedInRound(opponent, LocalRound - 1) != null; }
    public CardInBattle GetPreviousPlayerCardInBattle() { return GetCardPlayedInRound(player, LocalRound - 2); }
    public CardInBattle GetPreviousOpponentCardInBattle() { return GetCardPlayedInRound(opponent, LocalRound - 2); }

    /// <summary>
    /// RoundPlayed is 0-based, so the round in progress is LocalRound - 1.
    /// </summary>
    public static CardInBattle GetCardPlayedInRound(PlayerInBattle p, int roundIndex)
    {
        if (p == null || p.CharacterList == null || roundIndex < 0) return null;
        foreach (CardInBattle c in p.CharacterList)
            if (c.RoundPlayed == roundIndex) return c;
        return null;
    }

    /// <summary>
    /// Keeps the local round in course with the server's: a round the server already resolved
    /// (missed while away) is not played again.
    /// </summary>
    public void CheckCurrentCourage()
    {
        if (LocalRound < round + 1) LocalRound = round + 1;
    }

    /// <summary>
    /// Asks battles.result once the battle is over; the callback runs whatever the answer.
    /// </summary>
    public void LoadResult(Player p, Player o, Action cb)
    {
        API.DoSingleApiCall(new APICall("battles.result", new Dictionary<string, object>() { { "id", id } }, new Action<Data, ErrorsData>((data, errors) =>
        {
            if (errors == null || !errors.HasErrors())
                result = new Result(data.Exist("result") ? data.GetData("result") : data, p, o);
            if (cb != null) cb();
        })));
    }
}
