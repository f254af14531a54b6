/*
 * Holds one member of a team battle as read from a Data object: the constructor hands the data to
 * Player, and SetSpecificData turns the picks, bans and deck lists into typed lists before passing
 * every key on to the base. Any other key has no case here.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A member of a team in a team battle: readiness, picks and bans of the draft, deck and battle.
/// </summary>
public class PlayerInTeamBattle : Player
{
    private bool isLeader;
    private bool isReady;
    private bool forfeit;
    private int score;
    private long idBattle;
    private List<int> picks = new List<int>();
    private List<int> bans = new List<int>();
    /// <summary>
    /// Stays null until a deck list arrives, while picks and bans start as empty lists.
    /// </summary>
    private List<CardInDeck> deck;

    public bool IsLeader { get { return isLeader; } }
    public bool IsReady { get { return isReady; } }
    public bool Forfeit { get { return forfeit; } }
    public int Score { get { return score; } }
    public long BattleID { get { return idBattle; } }
    public List<int> Picks { get { return picks; } }
    public List<int> Bans { get { return bans; } }
    public List<CardInDeck> Deck { get { return deck; } }

    public PlayerInTeamBattle(Data data) : base(data) { }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("picks", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            // Convert.ToInt32 takes any boxed number, so a long 12 becomes 12, and a null entry
            // gives 0.
            picks = ((List<object>)value).ConvertAll(o => Convert.ToInt32(o));
        } else if (key.Equals("bans", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            bans = ((List<object>)value).ConvertAll(o => Convert.ToInt32(o));
        } else if (key.Equals("deck", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            deck = ((List<object>)value).ConvertAll(o => new CardInDeck(new Data(o)));
        }

        // Runs for every key, including the three handled above.
        base.SetSpecificData(key, value);
    }
}
