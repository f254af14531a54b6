using System.Collections.Generic;

/// <summary>
/// One finished deal as listed under HubBoard.Results, with its grants and an optional offer.
/// </summary>
public class HubResult
{
    public string Kind;
    public string Outcome;
    public bool IsWin, IsLoss;
    public HubOffer Offer;
    public long Date, Clintz;
    public List<HubGrant> Grants = new List<HubGrant>();
    public HubCardRef Piece;

    public HubResult(Data d)
    {
        Kind = Hub.S(d, "kind");
        Outcome = Hub.S(d, "outcome");
        IsWin = Hub.B(d, "isWin");
        IsLoss = Hub.B(d, "isLoss");
        Data offer = Hub.O(d, "offer");
        // Offer stays null when there is no offer object, so anything reading it must check.
        // Piece, by contrast, is always handed to HubCardRef.Of, whatever Hub.O returns.
        if (offer != null) Offer = new HubOffer(offer);
        Date = Hub.L(d, "date");
        Clintz = Hub.L(d, "clintz");
        foreach (Data g in Hub.List(d, "grants")) Grants.Add(new HubGrant(g));
        Piece = HubCardRef.Of(Hub.O(d, "piece"));
    }
}

/// <summary>
/// Everything the hub board shows at once: offer lists by category, auction timing and the player's
/// business block.
/// </summary>
public class HubBoard
{
    public string KateMood;
    public string KateLine;
    public List<HubOffer> Orders = new List<HubOffer>();
    public List<HubOffer> Collectors = new List<HubOffer>();
    public List<HubOffer> Legendaries = new List<HubOffer>();
    public List<HubOffer> Finds = new List<HubOffer>();
    public List<HubOffer> Exchanges = new List<HubOffer>();
    public List<HubOffer> Auctions = new List<HubOffer>();
    public List<HubOffer> UpcomingExchanges = new List<HubOffer>();
    public int ClosingAuctionId;
    public long NextAuctionAt;
    // How many days a finished deal keeps showing under Results.
    public int ResultsDays;
    public List<HubEscrow> Escrows = new List<HubEscrow>();
    public List<HubDouble> Doubles = new List<HubDouble>();
    public List<HubResult> Results = new List<HubResult>();

    public HubBoard(Data d)
    {
        // Mood and line come from the nested kate object, not from the top level.
        Data kate = Hub.O(d, "kate");
        KateMood = Hub.S(kate, "mood");
        KateLine = Hub.S(kate, "line");
        // Each Offers call returns a new list, which replaces the empty list from the field
        // initializer.
        Orders = Offers(d, "orders");
        Collectors = Offers(d, "collectors");
        Legendaries = Offers(d, "legendaries");
        // Finds and Orders must be assigned before the extras below are appended, or a later
        // assignment would drop them. Any extra whose Type is not exactly "find" goes to Orders,
        // so a null or unknown type lands there too.
        Finds = Offers(d, "finds");

        // The extras come in their own list; each one goes to Finds or Orders by its type.
        foreach (HubOffer o in Offers(d, "exceptionals"))
        {
            (o.Type == "find" ? Finds : Orders).Add(o);
        }
        Exchanges = Offers(d, "exchanges");
        Auctions = Offers(d, "auctions");
        UpcomingExchanges = Offers(d, "upcomingExchanges");
        ClosingAuctionId = Hub.I(d, "closingAuctionId");
        NextAuctionAt = Hub.L(d, "nextAuctionAt");

        // The business object is optional. Without it Escrows, Doubles and Results keep their
        // empty initial lists, ResultsDays stays 0 and BusinessIsEmpty is true.
        Data b = Hub.O(d, "business");
        if (b != null)
        {
            foreach (Data e in Hub.List(b, "escrows")) Escrows.Add(new HubEscrow(e));
            foreach (Data dd in Hub.List(b, "doubles")) Doubles.Add(new HubDouble(dd));
            foreach (Data r in Hub.List(b, "results")) Results.Add(new HubResult(r));
            ResultsDays = Hub.I(b, "resultsDays");
        }
    }

    /// <summary>
    /// True only when all three business lists are empty. ResultsDays plays no part, so a board
    /// with ResultsDays 7 and no results still counts as empty.
    /// </summary>
    public bool BusinessIsEmpty { get { return Escrows.Count == 0 && Doubles.Count == 0 && Results.Count == 0; } }

    /// <summary>
    /// Turns each element of the array under key k into a HubOffer, in order, in a freshly made
    /// list.
    /// </summary>
    static List<HubOffer> Offers(Data d, string k)
    {
        List<HubOffer> list = new List<HubOffer>();
        foreach (Data e in Hub.List(d, k)) list.Add(new HubOffer(e));
        return list;
    }
}

/// <summary>
/// One card the player holds, as offered in a picker, with counts and the minimum price read as
/// given.
/// </summary>
public class HubPickerRow
{
    public HubCardRef Card;
    public int Held;
    public int InDeck;
    public int EditionRank;
    public int PickedKeepingOnePerLevel;
    public int PickedKeepingOnePerCard;
    public bool IsLastCopy;
    public bool IsPremium;
    public long MinPrice;

    public HubPickerRow(Data d)
    {
        Card = HubCardRef.Of(Hub.O(d, "character"));
        Held = Hub.I(d, "held");
        InDeck = Hub.I(d, "inDeck");
        EditionRank = Hub.I(d, "editionRank");
        PickedKeepingOnePerLevel = Hub.I(d, "pickedKeepingOnePerLevel");
        PickedKeepingOnePerCard = Hub.I(d, "pickedKeepingOnePerCard");
        IsLastCopy = Hub.B(d, "isLastCopy");
        IsPremium = Hub.B(d, "isPremium");
        MinPrice = Hub.L(d, "minPrice");
    }
}

/// <summary>
/// Pairs a HubEntry with the picker rows that belong to it.
/// </summary>
public class HubPickerEntry
{
    public HubEntry Entry;
    public List<HubPickerRow> Rows = new List<HubPickerRow>();

    public HubPickerEntry(Data d)
    {
        // The entry is built from the same object that also holds the "rows" array.
        Entry = new HubEntry(d);
        foreach (Data r in Hub.List(d, "rows")) Rows.Add(new HubPickerRow(r));
    }
}

/// <summary>
/// One card line in a past deal: which card, how many copies and its serial.
/// </summary>
public class HubHistoryLine
{
    public HubCardRef Card;
    public int Copies;
    public int Serial;

    public HubHistoryLine(Data d)
    {
        Card = HubCardRef.Of(Hub.O(d, "character"));
        Copies = Hub.I(d, "copies");
        Serial = Hub.I(d, "serial");
    }
}

/// <summary>
/// One past deal from the player's history: the offer, payment figures, several state strings and
/// the card lines given, received and repaid.
/// </summary>
public class HubHistoryDeal
{
    public string Kind;
    public HubOffer Offer;
    public long Date;
    public long ClintzPaid;
    public long MaxBid;
    public string DoubleResult;
    public string SubscriptionState;
    public string BidState;
    public string Outcome;
    public string StakeState;
    public System.Collections.Generic.List<int> Stickers;
    public bool BonusGranted;
    public List<HubHistoryLine> Given = new List<HubHistoryLine>();
    public List<HubHistoryLine> Received = new List<HubHistoryLine>();
    public List<HubHistoryLine> Repaid = new List<HubHistoryLine>();

    public HubHistoryDeal(Data d)
    {
        Kind = Hub.S(d, "kind");
        Data o = Hub.O(d, "offer");
        // As in HubResult, Offer is null when the deal has no offer object.
        if (o != null) Offer = new HubOffer(o);
        Date = Hub.L(d, "date");
        ClintzPaid = Hub.L(d, "clintzPaid");
        MaxBid = Hub.L(d, "maxBid");
        DoubleResult = Hub.S(d, "doubleResult");
        SubscriptionState = Hub.S(d, "subscriptionState");
        BidState = Hub.S(d, "bidState");
        Outcome = Hub.S(d, "outcome");
        StakeState = Hub.S(d, "stakeState");
        // Stickers has no initializer, so it holds exactly what Hub.Ints returns.
        Stickers = Hub.Ints(d, "stickers");
        BonusGranted = Hub.B(d, "bonusGranted");
        // Given, Received and Repaid come from three separate arrays and are filled in that order.
        foreach (Data g in Hub.List(d, "given")) Given.Add(new HubHistoryLine(g));
        foreach (Data r in Hub.List(d, "received")) Received.Add(new HubHistoryLine(r));
        foreach (Data r in Hub.List(d, "repaid")) Repaid.Add(new HubHistoryLine(r));
    }
}

/// <summary>
/// One workshop step rule: copies needed, the states accepted as input and produced as output, and
/// which quota group it charges at what cost.
/// </summary>
public class HubWorkshopStep
{
    public int Step;
    public int Copies;
    public List<string> InputStates;
    public string OutputState;
    public bool IsJump;
    public string QuotaGroup;
    public int QuotaCost;
    public HubWorkshopStep(Data d)
    {
        Step = Hub.I(d, "step");
        Copies = Hub.I(d, "copies");
        InputStates = Hub.Strings(d, "inputStates");
        OutputState = Hub.S(d, "outputState");
        IsJump = Hub.B(d, "isJump");
        QuotaGroup = Hub.S(d, "quotaGroup");
        QuotaCost = Hub.I(d, "quotaCost");
    }
}

// ---- Workshop --------------------------------------------------------------
public class HubWorkshopQuota
{
    /// <summary>
    /// Monthly allowance for one quota group, covering the listed states.
    /// </summary>
    public string Group;
    public List<string> States = new List<string>();
    public int Cap;
    public int Used;
    public int Left;

    public HubWorkshopQuota(Data d)
    {
        Group = Hub.S(d, "group");
        // The list from Hub.Strings replaces the empty initial list.
        States = Hub.Strings(d, "states");
        // Cap, Used and Left are each read from their own key; nothing here derives Left from Cap
        // minus Used.
        Cap = Hub.I(d, "cap");
        Used = Hub.I(d, "used");
        Left = Hub.I(d, "left");
    }
}

/// <summary>
/// One recent craft: the character, the step tried, its state and result, and when it was made.
/// </summary>
public class HubWorkshopCraft
{
    public int CharacterId;
    public int Step;
    public string State;
    public string Result;
    public long CreatedAt;

    public HubWorkshopCraft(Data d)
    {
        CharacterId = Hub.I(d, "characterId");
        Step = Hub.I(d, "step");
        State = Hub.S(d, "state");
        Result = Hub.S(d, "result");
        CreatedAt = Hub.L(d, "createdAt");
    }
}

/// <summary>
/// Workshop-wide status: quota groups, jump odds and counters for the month, recent crafts and the
/// step rules.
/// </summary>
public class HubWorkshop
{
    public int JumpCost;
    public long MonthStartsAt;
    public long MonthEndsAt;
    public int WinOneIn;
    public int GuaranteedAfter;
    public int MissedInARow;
    public int MonthTried;
    public int MonthLanded;
    public bool IsGuaranteed;
    public bool IsOpening;
    public int OpenCards;
    public int ClosedCards;
    public List<HubWorkshopQuota> Quota = new List<HubWorkshopQuota>();
    public List<HubWorkshopCraft> RecentCrafts = new List<HubWorkshopCraft>();
    public Dictionary<int, HubWorkshopStep> Steps = new Dictionary<int, HubWorkshopStep>();

    public HubWorkshop(Data d)
    {
        foreach (Data q in Hub.List(d, "quota")) Quota.Add(new HubWorkshopQuota(q));
        JumpCost = Hub.I(d, "jumpCost");
        IsOpening = Hub.B(d, "isOpening");
        MonthStartsAt = Hub.L(d, "monthStartsAt");
        MonthEndsAt = Hub.L(d, "monthEndsAt");
        // The jump figures come from a nested jumps object, not from the top level.
        Data jumps = Hub.O(d, "jumps");
        WinOneIn = Hub.I(jumps, "winOneIn");
        GuaranteedAfter = Hub.I(jumps, "guaranteedAfter");
        MissedInARow = Hub.I(jumps, "missedInARow");
        IsGuaranteed = Hub.B(jumps, "isGuaranteed");
        MonthTried = Hub.I(jumps, "monthTried");
        MonthLanded = Hub.I(jumps, "monthLanded");
        foreach (Data rc in Hub.List(d, "recentCrafts")) RecentCrafts.Add(new HubWorkshopCraft(rc));
        OpenCards = Hub.I(d, "openCards");
        ClosedCards = Hub.I(d, "closedCards");
        foreach (Data s in Hub.List(d, "steps"))
        {
            HubWorkshopStep st = new HubWorkshopStep(s);
            // Steps is filled through the indexer, not Add, so two rules with the same step number
            // raise no error; with two rules for step 3, the one read later is kept.
            Steps[st.Step] = st;
        }
    }
}

/// <summary>
/// Number of copies of a card in one state.
/// </summary>
public class HubWorkshopCopies
{
    public string State;
    public int Copies;
    public HubWorkshopCopies(Data d)
    {
        State = Hub.S(d, "state");
        Copies = Hub.I(d, "copies");
    }
}

/// <summary>
/// Whether one step is open for a card, how much stock is left, what closed it and when it reopens,
/// with how many copies are still missing.
/// </summary>
public class HubWorkshopOption
{
    public int Step;
    public int Owned;
    public int StockLeft;
    public bool IsOpen;
    public string ClosedBy;
    public long ReopensAt;
    public int MissingCopies;
    public HubWorkshopOption(Data d)
    {
        Step = Hub.I(d, "step");
        Owned = Hub.I(d, "owned");
        StockLeft = Hub.I(d, "stockLeft");
        IsOpen = Hub.B(d, "isOpen");
        ClosedBy = Hub.S(d, "closedBy");
        ReopensAt = Hub.L(d, "reopensAt");
        MissingCopies = Hub.I(d, "missingCopies");
    }
}

/// <summary>
/// One card on a workshop page, with its copies per state and an option for each step.
/// </summary>
public class HubWorkshopRow
{
    public HubCardRef Card;
    public bool IsLaunching;
    public List<HubWorkshopCopies> Copies = new List<HubWorkshopCopies>();
    public List<HubWorkshopOption> Options = new List<HubWorkshopOption>();

    public HubWorkshopRow(Data d)
    {
        Card = HubCardRef.Of(Hub.O(d, "character"));
        foreach (Data c in Hub.List(d, "copies")) Copies.Add(new HubWorkshopCopies(c));
        IsLaunching = Hub.B(d, "isLaunching");
        // The "steps" array feeds Options, not a field named Steps.
        foreach (Data p in Hub.List(d, "steps")) Options.Add(new HubWorkshopOption(p));
    }
}

/// <summary>
/// One page of workshop cards with paging figures. Rows come from the "cards" array.
/// </summary>
public class HubWorkshopPage
{
    public int Page;
    public int Total;
    public bool HasNextPage;
    public bool JumpIsGuaranteed;
    public List<HubWorkshopRow> Rows = new List<HubWorkshopRow>();

    public HubWorkshopPage(Data d)
    {
        foreach (Data c in Hub.List(d, "cards")) Rows.Add(new HubWorkshopRow(c));
        Page = Hub.I(d, "page");
        Total = Hub.I(d, "total");
        HasNextPage = Hub.B(d, "hasNextPage");
        JumpIsGuaranteed = Hub.B(d, "jumpIsGuaranteed");
    }
}

/// <summary>
/// Result of one craft: what was crafted, which copies were burned, the missed-jump streak, when
/// the next craft is allowed and the updated quotas.
/// </summary>
public class HubWorkshopOutcome
{
    public int CraftId;
    public int Step;
    public string Result;
    public HubCardRef Crafted;
    public long NextCraftAt;
    public int MissedJumpsInARow;
    public List<HubWorkshopCopies> Burned = new List<HubWorkshopCopies>();
    public List<HubWorkshopQuota> Quota = new List<HubWorkshopQuota>();

    public HubWorkshopOutcome(Data d)
    {
        // Quota is read as in HubWorkshop, so it can replace the quota list shown before the
        // craft.
        foreach (Data q in Hub.List(d, "quota")) Quota.Add(new HubWorkshopQuota(q));
        CraftId = Hub.I(d, "craftId");
        Step = Hub.I(d, "step");
        Result = Hub.S(d, "result");
        Crafted = HubCardRef.Of(Hub.O(d, "crafted"));
        foreach (Data c in Hub.List(d, "burned")) Burned.Add(new HubWorkshopCopies(c));
        MissedJumpsInARow = Hub.I(d, "missedJumpsInARow");
        NextCraftAt = Hub.L(d, "nextCraftAt");
    }
}
