/*
 * Builds one market negotiation from Data without going through ServerObject. The constructor
 * reads each field with small helpers that give 0 or false for absent or null keys. It flattens
 * the nested character object into CharacterID, Level, State and Serial, and turns the rounds
 * array into Round entries in received order. The turn state comes from the top-level state key
 * and goes into Status.
 */
using System;
using System.Collections.Generic;

public class MarketNegotiation
{
    public int OfferID;
    public int SaleID;
    public long ConversationID;
    public bool IsBuyer;
    public int OtherPlayerID;
    public int CharacterID;
    public int Level;
    public string State;
    public int Serial;
    public long Price;
    public string Status;
    public int HoursLeft;
    public bool CanCounter;
    public long UsualPrice;
    public bool CanOfferAgain;
    public int Quantity = 1;

    public Player OtherPlayer;

    public readonly List<Round> Rounds = new List<Round>();

    public class Round
    {
        public int Number;
        public bool IsMine;
        public long Price;
        public bool IsFinal;
    }

    /// <summary>
    /// Both are exact, case-sensitive comparisons, and an empty Status (no state key) makes both
    /// false.
    /// </summary>
    public bool IsMyTurn => Status == "yourturn";
    public bool IsWaiting => Status == "waiting";

    public MarketNegotiation(Data d)
    {
        OfferID = Int(d, "offerId");
        SaleID = Int(d, "saleId");
        ConversationID = Long(d, "conversationId");
        IsBuyer = Bool(d, "isBuyer");
        OtherPlayerID = Int(d, "otherPlayerId");
        // A missing, zero or negative quantity becomes 1, e.g. 0 gives Math.Max(1, 0) = 1.
        Quantity = Math.Max(1, Int(d, "quantity"));
        Price = Long(d, "price");
        Status = (d.Exist("state") && d.Get("state") != null) ? d.Get<string>("state") : "";
        HoursLeft = Int(d, "hoursLeft");
        CanCounter = Bool(d, "canCounter");
        UsualPrice = Long(d, "usualPrice");
        CanOfferAgain = Bool(d, "canOfferAgain");

        if (Has(d, "otherPlayer"))
        {
            Data pd = new Data(d.Get("otherPlayer"));
            // Renames login to name in the copied player data before the Player is built from it.
            pd.ChangeKey("login", "name");
            OtherPlayer = new Player(pd);
        }

        if (d.Exist("character") && d.Get("character") != null)
        {
            Data c = d.GetData("character");
            CharacterID = Int(c, "id");
            Level = Int(c, "level");
            State = (c.Exist("state") && c.Get("state") != null) ? c.Get<string>("state") : "";
            Serial = Int(c, "serial");
        }

        // A rounds value that is not a List<object> gives null through as, which leaves Rounds
        // empty.
        List<object> rounds = (d.Exist("rounds")) ? d.Get("rounds") as List<object> : null;
        if (rounds != null)
            foreach (object o in rounds)
            {
                Data rd = new Data(o);
                Rounds.Add(new Round
                {
                    Number = Int(rd, "round"),
                    IsMine = Bool(rd, "isMine"),
                    Price = Long(rd, "price"),
                    IsFinal = Bool(rd, "isFinal")
                });
            }
    }

    /// <summary>
    /// False for an empty Rounds list; otherwise only the last received round is checked.
    /// </summary>
    public bool LastRoundIsFinal => Rounds.Count > 0 && Rounds[Rounds.Count - 1].IsFinal;

    /// <summary>
    /// A key counts only when it is present and non-null. Int, Long and Bool rely on this and fall
    /// back to 0, 0L and false.
    /// </summary>
    static bool Has(Data d, string k) { return d.Exist(k) && d.Get(k) != null; }
    static int Int(Data d, string k) { return Has(d, k) ? d.Get<int>(k) : 0; }
    static long Long(Data d, string k) { return Has(d, k) ? d.Get<long>(k) : 0L; }
    static bool Bool(Data d, string k) { return Has(d, k) && d.Get<bool>(k); }
}
