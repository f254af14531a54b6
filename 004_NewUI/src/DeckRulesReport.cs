using System.Collections.Generic;

/// <summary>
/// The text of the "incompatible deck" popups: which of a format's criteria a deck fails, and one
/// line per failing criterion (its offending cards, or its description when none are listed).
/// </summary>
public static class DeckRulesReport
{
    // The card data must be loaded before this runs (the callers count the loads down first).
    public static List<Criteria> Failing(DeckFormat df, Deck d)
    {
        var failing = new List<Criteria>();
        if (df == null || df.Criterias == null || d == null) return failing;
        foreach (Criteria c in df.Criterias)
            if (!c.IsDeckGood(d)) failing.Add(c);
        return failing;
    }

    // No listed criterion (no deck, or a refusal without a reason) gives the generic line.
    public static string Body(List<Criteria> failing, Deck d)
    {
        if (failing == null || failing.Count == 0) return T._("Your deck is not compatible with this room's format");
        var lines = new List<string>();
        foreach (Criteria c in failing)
        {
            List<Card> cards = c.OffendingCards(d);
            lines.Add("• " + (cards.Count == 0 ? c.Description
                : T._("Excluded characters") + ": " + string.Join(", ", cards.ConvertAll(x => x.Name))));
        }
        return string.Join("\n", lines);
    }
}
