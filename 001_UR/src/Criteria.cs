/*
 * Describes one deck rule, named by a string, with a scalar value or a list of ids. IsDeckGood
 * checks a deck's temporary characters against the rule and returns false at the first breach.
 * ExcludesCard, OffendingCards and FilterCards judge single cards against the ban rule and the
 * three list rules. Card data is taken from the CardsDB collection when it holds the card, so ban
 * flags come from the collection entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A rule a deck must follow (number of characters, stars, forbidden cards or clans...).
/// </summary>
public class Criteria : ServerObject {
    private string name;
    public string Name { get { return this.name; } }

    private string description;
    public string Description { get { return this.description; } }

    private object value;
    public object Value { get { return this.value; } }

    private List<int> valueList;
    public List<int> ValueList { get { return this.valueList; } }

    /// <summary>
    /// Holds the same ids as valueList, kept as a set for constant-time lookups in ExcludesCard.
    /// </summary>
    private HashSet<int> valueSet;

    public Criteria(Data data) {
        this.SetData(data);
    }

    protected override void SetSpecificData(string key, object value) {
        // Only a list value is handled here; each element is converted to int and added to both
        // valueList and valueSet.
        if(key.Equals("value", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            this.valueList = new List<int>();
            this.valueSet = new HashSet<int>();
            foreach(object v in value as List<object>) {
                int cardID = Convert.ToInt32(v);
                this.valueList.Add(cardID);
                this.valueSet.Add(cardID);
            }
        }

        base.SetSpecificData(key, value);
    }

    public bool IsDeckGood(Deck deck) {
        // A deck without temporary characters always fails.
        if(deck.TemporaryCharacters == null) return false;

        List<CardInDeck> cards = deck.TemporaryCharacters;

        // With min_characters at 8 and a 7-card deck, 8 > 7, so the deck fails. A rule name that
        // matches none of the checks below passes.
        if(this.name.Equals("min_characters") && Convert.ToInt32(this.value) > cards.Count) return false;
        if(this.name.Equals("max_characters") && Convert.ToInt32(this.value) < cards.Count) return false;
        if(this.name.Equals("min_stars") && Convert.ToInt32(this.value) > deck.Stars) return false;
        if(this.name.Equals("max_stars") && Convert.ToInt32(this.value) < deck.Stars) return false;

        if(this.name.Equals("max_level1_characters")) {
            int lowLevelCount = 0;
            foreach(CardInDeck card in cards) {
                // Cards at level 1 or below are counted, and the check fails as soon as the count
                // passes the value; with value 2 it fails on the third such card.
                if(card.Level <= 1) {
                    lowLevelCount++;
                    if(lowLevelCount > Convert.ToInt32(this.value)) return false;
                }
            }
        }

        if(this.name.Equals("max_level5_characters")) {
            int highLevelCount = 0;
            foreach(CardInDeck card in cards) {
                if(card.Level >= 5) {
                    highLevelCount++;
                    if(highLevelCount > Convert.ToInt32(this.value)) return false;
                }
            }
        }

        if(this.name.Equals("exclude_elo_forbidden")) {
            foreach(CardInDeck card in cards) {
                // Prefers the collection entry for the ban flags and falls back to the deck card
                // when CardsDB lacks it.
                Card reference = CardsDB.Instance != null && CardsDB.Instance.CollectionCards.ContainsKey(card.ID) ? CardsDB.Instance.CollectionCards[card.ID] : card;
                if(reference.EFCBanned || reference.EFCTempBanned) return false;
            }
        }

        if(this.name.Equals("no_doubles")) {
            // Fails on the second copy of any card id.
            List<int> seenIDs = new List<int>();
            foreach(CardInDeck card in cards) {
                if(seenIDs.Contains(card.ID)) return false;
                seenIDs.Add(card.ID);
            }
        }

        if(this.name.Equals("authorized_character_list")) {
            foreach(CardInDeck card in cards) {
                if(!this.valueList.Contains(card.ID)) return false;
            }
        }

        if(this.name.Equals("forbidden_character_list")) {
            foreach(CardInDeck card in cards) {
                if(this.valueList.Contains(card.ID)) return false;
            }
        }

        if(this.name.Equals("forbidden_clan_list")) {
            foreach(CardInDeck card in cards) {
                if(this.valueList.Contains(card.Clan.ID)) return false;
            }
        }

        if(this.name.Equals("min_leaders")) {
            int leaderCount = 0;
            foreach(CardInDeck card in cards) {
                // Leaders are recognised by a clan whose name is "leader".
                if(card.Clan.Name.Equals("leader")) leaderCount++;
            }
            if(leaderCount < Convert.ToInt32(this.value)) return false;
        }

        if(this.name.Equals("min_evolving_characters")) {
            int evolvingCount = 0;
            foreach(CardInDeck card in cards) {
                // A card counts as evolving while its level is below its maximum level.
                if(card.Level < card.LevelMax) evolvingCount++;
            }
            if(evolvingCount < Convert.ToInt32(this.value)) return false;
        }

        if(this.name.Equals("max_evolving_characters")) {
            int evolvingCount = 0;
            foreach(CardInDeck card in cards) {
                if(card.Level < card.LevelMax) evolvingCount++;
            }
            if(evolvingCount > Convert.ToInt32(this.value)) return false;
        }

        if(this.name.Equals("min_boosted_characters") && BoostedCount(deck) < Convert.ToInt32(this.value)) return false;

        // Per-clan counts of {3, 3} give one distinct count and pass force_balanced_clans, while
        // {3, 2} fail. With min_clans at 3, two non-leader clans fail.
        if(this.name.Equals("min_clans") || this.name.Equals("force_balanced_clans")) {
            // leaders are not counted as a clan
            Dictionary<int, int> cardsPerClan = new Dictionary<int, int>();
            foreach(CardInDeck card in cards) {
                if(card.Clan.Name.Equals("leader")) continue;

                int count;
                // TryGetValue leaves count at 0 for a clan not yet seen, so its first card stores
                // 1.
                cardsPerClan.TryGetValue(card.Clan.ID, out count);
                cardsPerClan[card.Clan.ID] = count + 1;
            }

            if(this.name.Equals("min_clans") && cardsPerClan.Count < Convert.ToInt32(this.value)) return false;
            if(this.name.Equals("force_balanced_clans") && cardsPerClan.Values.Distinct().Count() > 1) return false;
        }

        return true;
    }

    /// <summary>
    /// Counts the deck cards that CardsDB reports as having a battle points boost. Returns 0 when
    /// the deck, its characters or CardsDB are missing.
    /// </summary>
    public static int BoostedCount(Deck deck) {
        if(deck == null || deck.TemporaryCharacters == null || CardsDB.Instance == null) return 0;

        return deck.TemporaryCharacters.Count(card => CardsDB.Instance.HasBattlePointsBoost(card.ID));
    }

    /// <summary>
    /// Only the ban rule and the three list rules can exclude a card. Any other rule, or a rule
    /// without a list, returns false.
    /// </summary>
    public bool ExcludesCard(Card c) {
        if(this.name.Equals("exclude_elo_forbidden")) return c.EFCBanned || c.EFCTempBanned;
        if(this.valueList == null) return false;

        if(this.name.Equals("authorized_character_list")) return !this.valueSet.Contains(c.ID);
        if(this.name.Equals("forbidden_character_list")) return this.valueSet.Contains(c.ID);

        return this.name.Equals("forbidden_clan_list") && this.valueSet.Contains(c.Clan.ID);
    }

    public List<Card> OffendingCards(Deck deck) {
        List<Card> offending = new List<Card>();
        if(deck == null || deck.TemporaryCharacters == null) return offending;

        foreach(CardInDeck card in deck.TemporaryCharacters) {
            Card reference = CardsDB.Instance != null && CardsDB.Instance.CollectionCards.ContainsKey(card.ID) ? CardsDB.Instance.CollectionCards[card.ID] : card;

            // Adds each offending card once, even when the deck holds several copies of it.
            if(ExcludesCard(reference) && !offending.Exists(c => c.ID == reference.ID)) {
                offending.Add(reference);
            }
        }

        return offending;
    }

    public void FilterCards(List<CardInCollection> filteredCards) {
        // Removes in place every collection entry whose card this rule excludes.
        filteredCards.RemoveAll(c => ExcludesCard(c.Card));
    }
}
