/*
 * Holds one side's rift cards, read from the server's "cards" list, and keeps a copy of the latest
 * list keyed by board position.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The cards of one side of the rift board.
/// </summary>
public class RiftHand : ServerObject
{
    private List<RiftCard> cards = new List<RiftCard>();

    public List<RiftCard> Cards { get { return cards; } }
    /// <summary>The cards of the last update, by board position.</summary>
    public Dictionary<int, RiftCard> LastCardsUpdate { get; private set; } = new Dictionary<int, RiftCard>();

    public RiftCard GetCardAtPosition(int position)
    {
        // Returns the first card in list order at that position, or null when none is there.
        return cards.Find(c => c.Position == position);
    }

    public RiftHand(Data data)
    {
        SetData(data);
    }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("cards", StringComparison.OrdinalIgnoreCase) && value is List<object>)
        {
            cards = ((List<object>)value).ConvertAll(o => new RiftCard(new Data(o)));
            // Rebuilt on each "cards" update; if two cards share a position, the later one in the
            // list wins here, unlike the list search above.
            LastCardsUpdate = new Dictionary<int, RiftCard>();
            foreach (RiftCard c in cards) LastCardsUpdate[c.Position] = c;
        }
        base.SetSpecificData(key, value);
    }
}
