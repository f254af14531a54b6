/*
 * Turns the untyped Data replies of hub calls into typed values. A key that is missing or null
 * falls back to 0, false, "", null or an empty list. The model classes below are built with these
 * readers, each constructor reading its own keys and building nested models from sub-objects.
 * Optional nested sections stay null when absent, while every list field starts as a list and is
 * never null.
 */
using System;
using System.Collections.Generic;

// Thin readers over what hub calls return.

public static class Hub
{
	/// <summary>
	/// A key that is present but holds null counts as absent, so every reader below treats it the
	/// same as a missing key.
	/// </summary>
	public static bool Has(Data d, string k)
	{
		return d != null && d.Exist(k) && d.Get(k) != null;
	}

	public static int I(Data d, string k)
	{
		// Values pass through Convert, so a numeric string such as "12" reads as 12. A non-numeric
		// string throws FormatException, and a value outside the int range throws
		// OverflowException.
		return Has(d, k) ? Convert.ToInt32(d.Get(k)) : 0;
	}

	public static long L(Data d, string k)
	{
		return Has(d, k) ? Convert.ToInt64(d.Get(k)) : 0;
	}

	public static bool B(Data d, string k)
	{
		// A missing key gives false. Convert.ToBoolean also accepts the strings "true" and "false"
		// in any case.
		return Has(d, k) && Convert.ToBoolean(d.Get(k));
	}

	public static string S(Data d, string k)
	{
		// A missing key gives "", never null.
		return Has(d, k) ? Convert.ToString(d.Get(k)) : "";
	}

	public static Data O(Data d, string k)
	{
		return Has(d, k) ? d.GetData(k) : null;
	}

	public static List<Data> List(Data d, string k)
	{
		List<Data> list = new List<Data>();

		// A value that is not a List<object> gives an empty list, just like a missing key. Null
		// entries are dropped, so [a, null, b] gives two entries.
		if (Has(d, k) && d.Get(k) is List<object> raw)
		{
			foreach (object entry in raw)
			{
				if (entry != null)
					list.Add(new Data(entry));
			}
		}

		return list;
	}

	public static List<int> Ints(Data d, string k)
	{
		List<int> list = new List<int>();

		if (Has(d, k) && d.Get(k) is List<object> raw)
		{
			foreach (object entry in raw)
			{
				if (entry != null)
					list.Add(Convert.ToInt32(entry));
			}
		}

		return list;
	}

	public static List<string> Strings(Data d, string k)
	{
		List<string> list = new List<string>();

		if (Has(d, k) && d.Get(k) is List<object> raw)
		{
			foreach (object entry in raw)
			{
				if (entry != null)
					list.Add(Convert.ToString(entry));
			}
		}

		return list;
	}
}

public class HubCardRef
{
	public int Id;
	public int Level;
	public int Serial;
	public string State;

	public HubCardRef(Data d)
	{
		Id = Hub.I(d, "id");
		Level = Hub.I(d, "level");
		State = Hub.S(d, "state");
		Serial = Hub.I(d, "serial");
	}

	/// <summary>
	/// Builds a reference from the ID alone. Level and Serial stay 0 and State is "", the same as
	/// the Data constructor gives for missing keys.
	/// </summary>
	public HubCardRef(int id)
	{
		Id = id;
		State = "";
	}

	public static HubCardRef Of(Data d)
	{
		// Lets an optional nested card come through as null instead of a reference full of zero
		// defaults.
		return d != null ? new HubCardRef(d) : null;
	}
}

public class HubCopy
{
	public HubCardRef Card;
	/// <summary>
	/// CopyList sends Count identical entries for Card.
	/// </summary>
	public int Count;
}

public class HubGrant
{
	public HubCardRef Card;
	public int Copies;

	public HubGrant(Data d)
	{
		// Card is null when "character" is missing. Copies is 0 when "copies" is missing.
		Card = HubCardRef.Of(Hub.O(d, "character"));
		Copies = Hub.I(d, "copies");
	}
}

public class HubPrizeLine
{
	public HubCardRef Card;
	public string DrawnKind;
	public string DrawnState;
	public int MinCopies;
	public int MaxCopies;
	public int DropRate;

	public HubPrizeLine(Data d)
	{
		// Card is null without a "character" object. The counts and rate read as 0 when missing.
		Card = HubCardRef.Of(Hub.O(d, "character"));
		DrawnKind = Hub.S(d, "drawnKind");
		DrawnState = Hub.S(d, "drawnState");
		MinCopies = Hub.I(d, "minCopies");
		MaxCopies = Hub.I(d, "maxCopies");
		DropRate = Hub.I(d, "dropRate");
	}
}

public class HubEntry
{
	public string Kind;
	public int CharacterId;
	public int ClanId;
	public string Rarity;
	public string SpecialList;
	public string State;
	public bool AnyState;
	public string Edition;
	public int Quantity;
	public int Owned;
	public bool IsCovered;
	public bool IsBuyable;

	public HubEntry(Data d)
	{
		// Every field takes its reader's default when the key is missing, so a missing Kind reads
		// as "" rather than null.
		Kind = Hub.S(d, "kind");
		CharacterId = Hub.I(d, "characterId");
		ClanId = Hub.I(d, "clanId");
		Rarity = Hub.S(d, "rarity");
		SpecialList = Hub.S(d, "specialList");
		State = Hub.S(d, "state");
		AnyState = Hub.B(d, "anyState");
		Edition = Hub.S(d, "edition");
		Quantity = Hub.I(d, "quantity");
		Owned = Hub.I(d, "owned");
		IsCovered = Hub.B(d, "isCovered");
		IsBuyable = Hub.B(d, "isBuyable");
	}
}

public class HubDouble
{
	public int ClaimId;
	public int OfferId;
	public int WinOneIn;
	public long EndsAt;
	public List<HubGrant> Grants = new List<HubGrant>();

	public HubDouble(Data d)
	{
		ClaimId = Hub.I(d, "claimId");
		// HubHandler.Order overwrites this value with the ordered offer's ID.
		OfferId = Hub.I(d, "offerId");
		EndsAt = Hub.L(d, "endsAt");
		WinOneIn = Hub.I(d, "winOneIn");

		// Grants stays empty when "grants" is missing.
		foreach (Data grant in Hub.List(d, "grants"))
			Grants.Add(new HubGrant(grant));
	}
}

public class HubOrder
{
	public List<HubEntry> Entries = new List<HubEntry>();
	public List<HubPrizeLine> PrizeLines = new List<HubPrizeLine>();
	public HubCardRef Reward;
	public List<string> RewardsDescription = new List<string>();
	public List<string> BonusRewardsDescription = new List<string>();
	public string ArtworkUrl;
	public bool IsDangerous;
	public int BonusSharePercent;
	public int DoubleWinOneIn;
	public HubDouble PendingDouble;

	public HubOrder(Data d)
	{
		foreach (Data entry in Hub.List(d, "entries"))
			Entries.Add(new HubEntry(entry));

		Reward = HubCardRef.Of(Hub.O(d, "reward"));

		foreach (Data line in Hub.List(d, "prizeLines"))
			PrizeLines.Add(new HubPrizeLine(line));

		// These assignments replace the empty starting lists with lists from Hub.Strings, which
		// are never null either.
		RewardsDescription = Hub.Strings(d, "rewardsDescription");
		BonusRewardsDescription = Hub.Strings(d, "bonusRewardsDescription");

		ArtworkUrl = Hub.S(d, "artworkUrl");
		IsDangerous = Hub.B(d, "isDangerous");
		BonusSharePercent = Hub.I(d, "bonusSharePercent");
		DoubleWinOneIn = Hub.I(d, "doubleWinOneIn");

		// PendingDouble stays null unless a non-null "pendingDouble" object is present.
		Data Double = Hub.O(d, "pendingDouble");

		if (Double != null)
			PendingDouble = new HubDouble(Double);
	}
}

public class HubFind
{
	public HubCardRef Card;
	public long Price;
	public long ShortOfClintz;
	public bool IsShipment;
	public bool IsDraw;
	public List<HubPrizeLine> PrizeLines = new List<HubPrizeLine>();
	public int DrawWinners;
	public int Subscribers;
	public string MySubscriptionState;
	public long MyClintzHeld;

	public HubFind(Data d)
	{
		Card = HubCardRef.Of(Hub.O(d, "character"));
		Price = Hub.L(d, "price");
		ShortOfClintz = Hub.L(d, "shortOfClintz");
		IsShipment = Hub.B(d, "isShipment");
		IsDraw = Hub.B(d, "isDraw");

		foreach (Data line in Hub.List(d, "prizeLines"))
			PrizeLines.Add(new HubPrizeLine(line));

		DrawWinners = Hub.I(d, "drawWinners");
		Subscribers = Hub.I(d, "subscribers");

		// Without a "mySubscription" object, MySubscriptionState stays null, not "", and
		// MyClintzHeld stays 0.
		Data subscription = Hub.O(d, "mySubscription");

		if (subscription != null)
		{
			MySubscriptionState = Hub.S(subscription, "state");
			MyClintzHeld = Hub.L(subscription, "clintzHeld");
		}
	}
}

public class HubAuction
{
	public HubCardRef Card;
	public int Serial;
	public int Bidders;
	public long Price;
	public long OpeningPrice;
	public long MinimumBid;
	public long MyMaxBid;
	public string MyBidState;

	public HubAuction(Data d)
	{
		Card = HubCardRef.Of(Hub.O(d, "character"));
		Serial = Hub.I(d, "serial");
		Bidders = Hub.I(d, "bidders");
		Price = Hub.L(d, "price");
		OpeningPrice = Hub.L(d, "openingPrice");
		MinimumBid = Hub.L(d, "minimumBid");

		// Without a "myBid" object, MyBidState stays null and MyMaxBid stays 0.
		Data myBid = Hub.O(d, "myBid");

		if (myBid != null)
		{
			MyMaxBid = Hub.L(myBid, "maxBid");
			MyBidState = Hub.S(myBid, "state");
		}
	}
}

public class HubPiece
{
	public HubCardRef Piece;
	public bool IsBetter;
}

public class HubExchange
{
	public HubCardRef Card;
	public int SerialsLeft;
	public int LowestSerial;
	public int HighestSerial;
	public int Registrants;
	public bool TakesRegistrations;
	public bool IsDrawn;
	public long DrawAt;
	public HubCardRef MyRegistrationPiece;
	public string MyRegistrationState;
	public List<HubPiece> MyPieces = new List<HubPiece>();

	public HubExchange(Data d)
	{
		Card = HubCardRef.Of(Hub.O(d, "character"));
		SerialsLeft = Hub.I(d, "serialsLeft");
		LowestSerial = Hub.I(d, "lowestSerial");
		HighestSerial = Hub.I(d, "highestSerial");
		TakesRegistrations = Hub.B(d, "takesRegistrations");
		DrawAt = Hub.L(d, "drawAt");
		IsDrawn = Hub.B(d, "isDrawn");
		Registrants = Hub.I(d, "registrants");

		Data mine = Hub.O(d, "myRegistration");

		if (mine != null)
		{
			MyRegistrationPiece = HubCardRef.Of(Hub.O(mine, "piece"));
			MyRegistrationState = Hub.S(mine, "state");
		}

		foreach (Data piece in Hub.List(d, "myPieces"))
			MyPieces.Add(new HubPiece { Piece = new HubCardRef(piece), IsBetter = Hub.B(piece, "isBetter") });
	}
}

public class HubOutcome
{
	public string Outcome;
	public int Chances;
	public int OutOf;
	public List<HubCrateLine> Crate = new List<HubCrateLine>();

	public List<string> RewardsDescription = new List<string>();

	public HubOutcome(Data d)
	{
		Outcome = Hub.S(d, "outcome");
		Chances = Hub.I(d, "chances");
		OutOf = Hub.I(d, "outOf");

		foreach (Data line in Hub.List(d, "crate"))
			Crate.Add(new HubCrateLine { State = Hub.S(line, "state"), Copies = Hub.I(line, "copies") });

		RewardsDescription = Hub.Strings(d, "rewardsDescription");
	}
}

public class HubCrateLine
{
	public string State;
	public int Copies;
}

public class HubExceptional
{
	public List<HubOutcome> Outcomes = new List<HubOutcome>();
	public int Places;
	public int Registrants;

	public int GuaranteedAfter;
	public int ConsolationsInARow;
	public bool IsGuaranteed;

	public string IneligibleReason;

	public string MyStakeState;
	public List<HubGrant> MyStake = new List<HubGrant>();

	public long DrawAt;
	public string ArtworkUrl;

	public HubExceptional(Data d)
	{
		Places = Hub.I(d, "places");
		Registrants = Hub.I(d, "registrants");
		DrawAt = Hub.L(d, "drawAt");
		ArtworkUrl = Hub.S(d, "artworkUrl");
		IneligibleReason = Hub.S(d, "ineligibleReason");

		foreach (Data outcome in Hub.List(d, "outcomes"))
			Outcomes.Add(new HubOutcome(outcome));

		GuaranteedAfter = Hub.I(d, "guaranteedAfter");
		ConsolationsInARow = Hub.I(d, "consolationsInARow");
		IsGuaranteed = Hub.B(d, "isGuaranteed");

		// MyStakeState and MyStake are filled only when "myStake" is present. The stake's grants
		// are read from its "copies" key. Without it, MyStake stays empty and MyStakeState stays
		// null.
		Data run = Hub.O(d, "myStake");

		if (run != null)
		{
			MyStakeState = Hub.S(run, "state");

			foreach (Data grant in Hub.List(run, "copies"))
				MyStake.Add(new HubGrant(grant));
		}
	}
}

public class HubOffer
{
	public int Id;
	public string Type;
	public string Tier;
	public string Flavour;

	public string SubjectKind;
	public HubCardRef SubjectCard;
	public int SubjectSerial;
	public string SubjectState;

	public long StartsAt;
	public long EndsAt;
	public bool IsOpen;
	public bool IsNew;
	public string Standing;
	public int MaxPerPlayer;
	public int MyCompletions;
	public int Completions;
	public int CommunityQuota;
	public int Stock;

	public HubOrder Order;
	public HubFind Find;
	public HubAuction Auction;
	public HubExchange Exchange;

	public HubExceptional Exceptional;

	public HubOffer(Data d)
	{
		Id = Hub.I(d, "id");
		Type = Hub.S(d, "type");
		Tier = Hub.S(d, "tier");
		Flavour = Hub.S(d, "flavour");

		// Without a "subject" object, SubjectKind and SubjectState stay null, SubjectCard stays
		// null and SubjectSerial stays 0.
		Data subject = Hub.O(d, "subject");

		if (subject != null)
		{
			SubjectKind = Hub.S(subject, "kind");
			SubjectCard = HubCardRef.Of(Hub.O(subject, "character"));
			SubjectSerial = Hub.I(subject, "serial");
			SubjectState = Hub.S(subject, "state");
		}

		StartsAt = Hub.L(d, "startsAt");
		EndsAt = Hub.L(d, "endsAt");
		IsOpen = Hub.B(d, "isOpen");
		IsNew = Hub.B(d, "isNew");
		Standing = Hub.S(d, "standing");
		MaxPerPlayer = Hub.I(d, "maxPerPlayer");
		MyCompletions = Hub.I(d, "myCompletions");
		Completions = Hub.I(d, "completions");
		CommunityQuota = Hub.I(d, "communityQuota");
		Stock = Hub.I(d, "stock");

		// Each section is built only when its key holds a non-null object, and the code does not
		// stop several sections being set at once. A reader therefore checks the section it needs
		// for null.
		Data order = Hub.O(d, "order");

		if (order != null)
			Order = new HubOrder(order);

		Data find = Hub.O(d, "find");

		if (find != null)
			Find = new HubFind(find);

		Data auction = Hub.O(d, "auction");

		if (auction != null)
			Auction = new HubAuction(auction);

		Data exchange = Hub.O(d, "exchange");

		if (exchange != null)
			Exchange = new HubExchange(exchange);

		Data exceptional = Hub.O(d, "exceptional");

		if (exceptional != null)
			Exceptional = new HubExceptional(exceptional);
	}
}

public class HubEscrow
{
	public HubOffer Offer;
	public string Kind;
	public List<HubGrant> Copies = new List<HubGrant>();
	public long Clintz;
	public HubCardRef Piece;

	public HubEscrow(Data d)
	{
		// Copies stays empty when "copies" is missing.
		foreach (Data grant in Hub.List(d, "copies"))
			Copies.Add(new HubGrant(grant));

		Data offer = Hub.O(d, "offer");

		if (offer != null)
			Offer = new HubOffer(offer);

		Kind = Hub.S(d, "kind");
		Clintz = Hub.L(d, "clintz");
		// Piece is null when the escrow has no "piece" object.
		Piece = HubCardRef.Of(Hub.O(d, "piece"));
	}
}
