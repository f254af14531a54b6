using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.RewardsScreen
{
    // The post-game reveal: cards one at a time (swipe to advance, auto-advance on demand), then a
    // summary of everything won. This class is that flow.

    /// <summary>
    /// Drives the reveal: the step counter, auto mode, closing guard, running pack value and the
    /// end summaries.
    /// </summary>
    public sealed class RewardsScreenPresenter : IDisposable
    {
        public List<Reward> Rewards { get; private set; } = new List<Reward>();
        public Dictionary<CardInReward, int> CardsSummary { get; private set; } = new Dictionary<CardInReward, int>();
        public Dictionary<Reward, long> RewardsSummary { get; private set; } = new Dictionary<Reward, long>();

        public int Current { get; private set; }
        public bool Auto { get; private set; }
        public bool Closing { get; private set; }
        public long PackValue { get; private set; }
        public long PackValueFrom { get; private set; }

        public event Action<RewardsScreenChange> Changed;

        private readonly IRewardsScreenData data;
        private readonly IRewardsScreenHost host;
        private readonly List<int> newCardIds = new List<int>();
        private HashSet<long> certificatesBefore;

        public RewardsScreenPresenter(IRewardsScreenData data, IRewardsScreenHost host)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            this.data = data;
            this.host = host;
        }

        /// <summary>The battle is over: the reveal can go.</summary>
        public void Begin(List<Reward> rewards)
        {
            // Reset first so a reused presenter starts the next batch without a stale auto mode or
            // closing state; Auto is raised so the button redraws as off.
            Closing = false;
            Auto = false;
            Changed?.Invoke(RewardsScreenChange.Auto);
            newCardIds.Clear();
            CardsSummary = new Dictionary<CardInReward, int>();
            RewardsSummary = new Dictionary<Reward, long>();
            Rewards = rewards;
            // Taken before any card is revealed, so Closed can tell which certificates this batch
            // added.
            certificatesBefore = host.SnapshotCertificates();
            Current = 0;
            PackValue = 0;
            PackValueFrom = 0;
        }

        /// <summary>Is there another card waiting?</summary>
        /// <param name="revealable">How many cards may be revealed.</param>
        public bool HasNext(int revealable)
        {
            // The caller passes how many cards are revealable, so the count may be lower than
            // Rewards.Count.
            return Current < revealable;
        }

        /// <summary>Step counter only.</summary>
        public void Advance()
        {
            Current++;
        }

        /// <summary>When more than one reward came out, the summary waits after the last one.</summary>
        public bool SummaryAfterLast => Rewards.Count > 1;

        /// <summary>Manual taps and skips are ignored while the auto mode runs, while closing or while
        /// the pack is sealed.</summary>
        public bool CanTap(bool packSealed)
        {
            return !Auto && !Closing && !packSealed;
        }

        /// <summary>The auto button. Returns false when the gesture must not flip the mode.</summary>
        public bool ToggleAuto(bool packSealed)
        {
            if (packSealed)
            {
                return false;
            }

            Auto = !Auto;
            Changed?.Invoke(RewardsScreenChange.Auto);
            return Auto;
        }

        /// <summary>
        /// Returns true only on the first call; later calls return false until ResetClosing, so the
        /// close runs once.
        /// </summary>
        public bool BeginClosing()
        {
            if (Closing)
            {
                return false;
            }

            Closing = true;
            return true;
        }

        public void ResetClosing()
        {
            Closing = false;
        }

        public void AddToPackValue(long v)
        {
            // The old total is kept so the view can animate from it to the new one, e.g. 120 plus
            // 30 animates from 120 to 150.
            PackValueFrom = PackValue;
            PackValue += v;
            Changed?.Invoke(RewardsScreenChange.PackValue);
        }

        public void MarkNewCard(int id)
        {
            newCardIds.Add(id);
        }

        public int OwnedCount(Card c)
        {
            if (c == null)
            {
                return 0;
            }

            return data.OwnedCount(c);
        }

        public bool WasNew(int id)
        {
            return newCardIds.Contains(id);
        }

        /// <summary>
        /// A card is new when it was not marked yet and no more copies are owned than this batch
        /// brought.
        /// </summary>
        public bool IsNewCard(Card c)
        {
            // A card already marked new in this batch is not announced again.
            if (newCardIds.Contains(c.ID))
            {
                return false;
            }

            // Owned copies include this batch, so owning 2 after a batch that brought 2 still
            // counts as new, and owning 3 does not.
            return data.OwnedCount(c) <= CountInBatch(c.ID);
        }

        private int CountInBatch(int id)
        {
            var count = 0;
            foreach (var reward in Rewards)
            {
                if (reward.Card != null && reward.Card.ID == id)
                {
                    count++;
                }
            }

            return count;
        }

        public long CardValue(CardInReward card)
        {
            if (card == null)
            {
                return 0;
            }

            // The card's own price for its state comes first; a price of 0 or missing market data
            // falls back to the collection's data, and to 0 when that is null too.
            var price = card.MarketData != null ? card.MarketData.GetPriceForState(card.State) : 0;
            if (price == 0)
            {
                var md = data.CollectionMarketData(card.ID);
                if (md != null)
                {
                    price = md.GetPriceForState(card.State);
                }
            }

            return price;
        }

        /// <summary>Takes the collection's market data when the card has no price for its state and
        /// the collection has one.</summary>
        public void FillMissingMarketData(CardInReward card)
        {
            // Leaves a card alone when its own price for its state is already positive, and only
            // replaces the data when the collection's price is positive.
            if (card == null || (card.MarketData != null && card.MarketData.GetPriceForState(card.State) > 0))
            {
                return;
            }

            var md = data.CollectionMarketData(card.ID);
            if (md != null && md.GetPriceForState(card.State) > 0)
            {
                card.MarketData = md;
            }
        }

        /// <summary>
        /// Pack value plus the card/reward summaries: the same id and state file under one count,
        /// repeated rewards of the same type accumulate.
        /// </summary>
        public void BuildSummary()
        {
            // Recomputed from scratch, so the value does not depend on how many AddToPackValue
            // calls ran during the reveal.
            PackValue = 0;
            foreach (var r in Rewards)
            {
                PackValue += CardValue(r.Card);
            }

            foreach (var reward in Rewards)
            {
                // True means no matching key was found yet, so a new entry is added below.
                var itemExisting = true;
                if (reward.Card != null)
                {
                    // Cards are matched by id and state, not by reference, so two reward objects
                    // for the same card and state share one count.
                    foreach (var key in CardsSummary.Keys.ToList())
                    {
                        if (key.ID == reward.Card.ID && string.Equals(key.State, reward.Card.State))
                        {
                            CardsSummary[key] += 1;
                            itemExisting = false;
                            break;
                        }
                    }

                    if (itemExisting)
                    {
                        // The first reward of each id and state becomes the key; its Name and
                        // fields are what the summary shows.
                        CardsSummary.Add(reward.Card, 1);
                    }
                }
                else
                {
                    foreach (var key in RewardsSummary.Keys.ToList())
                    {
                        // Rewards of the same type add their Value to the first key of that type;
                        // stickers never merge, so each gets its own entry.
                        if (key.Type.Equals(reward.Type) && !reward.Type.Equals("sticker"))
                        {
                            RewardsSummary[key] += reward.Value;
                            itemExisting = false;
                            break;
                        }
                    }

                    if (itemExisting)
                    {
                        RewardsSummary.Add(reward, reward.Value);
                    }
                }
            }
        }

        public IEnumerable<KeyValuePair<CardInReward, int>> CardsSummaryByName()
        {
            return CardsSummary.OrderBy(kv => kv.Key.Name);
        }

        public List<CardInReward> WonCards()
        {
            if (Rewards == null)
            {
                return new List<CardInReward>();
            }

            // Only rewards of type "card" count; a null Card on such a reward still ends up as a
            // null entry.
            return Rewards.Where(r => r != null && r.Type == "card").Select(r => r.Card).ToList();
        }

        /// <summary>Label per reward type; isKey tells the caller whether Get(key) is needed.</summary>
        public static string RewardLabel(string type, out bool isKey)
        {
            // Clintz and credits are translation keys; XP and unknown types are returned as
            // literal text.
            isKey = true;
            switch (type)
            {
                case "clintz":
                    return T._TAG("Clintz");
                case "credit":
                case "credits":
                    return T._TAG("Credits");
                case "xp":
                    isKey = false;
                    return "XP";
                default:
                    isKey = false;
                    return type;
            }
        }

        /// <summary>The screen closed: the certificates earned by this batch are revealed.</summary>
        public void Closed()
        {
            // Runs once per Begin: the snapshot is cleared before the host call, so a second
            // Closed does nothing.
            if (certificatesBefore == null)
            {
                return;
            }

            var before = certificatesBefore;
            certificatesBefore = null;
            host.RevealCertificates(Rewards, before);
        }

        public bool OpenNotifications()
        {
            return host.OpenNotifications();
        }

        public string Snapshot()
        {
            var s = new StringBuilder();
            s.Append("rewards=").Append(Rewards == null ? 0 : Rewards.Count);
            s.Append(";current=").Append(Current);
            s.Append(";auto=").Append(Auto ? 1 : 0);
            s.Append(";closing=").Append(Closing ? 1 : 0);
            s.Append(";value=").Append(PackValue);
            s.Append(";cards=").Append(CardsSummary.Count);
            s.Append(";others=").Append(RewardsSummary.Count);
            return s.ToString();
        }

        public void Dispose()
        {
            Changed = null;
        }
    }
}
