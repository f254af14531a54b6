using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.IleCertificate
{
    /// <summary>A card to celebrate, with its level and serial.</summary>
    public struct IleCertificateEntry
    {
        public Card Card;
        public int Level;
        public int Serial;

        public IleCertificateEntry(Card card, int level, int serial)
        {
            Card = card;
            Level = level;
            Serial = serial;
        }
    }

    /// <summary>
    /// The ILE Certificate modal: a celebration screen for each immortal-state
    /// card the player just pulled. Certificates are queued and shown one at a
    /// time; the next one comes up once the view reports the previous closed.
    /// </summary>
    public sealed class IleCertificatePresenter : IDisposable
    {
        readonly IIleCertificateHost host;
        readonly Queue<IleCertificateEntry> queue = new Queue<IleCertificateEntry>();
        int showGeneration;

        public bool Showing { get; private set; }
        public Card Card { get; private set; }
        public int Level { get; private set; }
        public int Serial { get; private set; }
        public int Queued => queue.Count;

        public event Action<IleCertificateChange> Changed;

        public IleCertificatePresenter(IIleCertificateHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>(characterID, serial) as one key.</summary>
        public static long Key(int characterID, int serial) => ((long)characterID << 32) | (uint)serial;

        /// <summary>The immortal cards in a batch.</summary>
        public static List<CardInReward> Won(IEnumerable<CardInReward> cards)
        {
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(cards, c => c != null && c.State == "i"));
        }

        public static bool Served(List<CardInReward> won)
        {
            return System.Linq.Enumerable.All(won, c => c.Serial > 0);
        }

        /// <summary>A card that arrived with a serial keeps it. One that did not
        /// takes the highest held serial of the same card not yet taken,
        /// preferring one that was not held before the draw.</summary>
        public static List<IleCertificateEntry> Resolve(List<CardInReward> won, IEnumerable<(int cardId, int serial)> held, HashSet<long> serialsBefore)
        {
            var resolved = new List<IleCertificateEntry>();
            var remaining = System.Linq.Enumerable.ToList(held);
            var taken = new HashSet<long>();

            foreach (var reward in won)
            {
                if (reward.Serial > 0)
                {
                    resolved.Add(new IleCertificateEntry(reward, reward.Level, reward.Serial));
                    taken.Add(Key(((Card)reward).ID, reward.Serial));
                    continue;
                }

                // Candidates are the held copies of this card not already given a certificate,
                // highest serial first.
                var fresh = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(remaining, x => x.cardId == ((Card)reward).ID && !taken.Contains(Key(x.cardId, x.serial))), x => x.serial));
                // A serial that existed before the draw cannot be the new pull, so new ones are
                // preferred. If every candidate was held before, the highest of them is used. A
                // card with no candidate gets no certificate.
                var novel = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(fresh, x => serialsBefore == null || !serialsBefore.Contains(Key(x.cardId, x.serial))));
                if (novel.Count == 0)
                    novel = fresh;
                if (novel.Count == 0)
                    continue;

                var pick = novel[0];
                taken.Add(Key(pick.cardId, pick.serial));
                resolved.Add(new IleCertificateEntry(reward, reward.Level, pick.serial));
            }

            return resolved;
        }

        /// <summary>Queues the entries and brings up the first one when nothing
        /// is showing.</summary>
        public void Enqueue(IEnumerable<IleCertificateEntry> entries)
        {
            foreach (var entry in entries)
                queue.Enqueue(entry);

            // While a certificate is showing, new entries wait until the view calls Closed.
            if (!Showing)
                ShowNextQueued();
        }

        public void ShowNextQueued()
        {
            if (queue.Count == 0)
                return;

            var entry = queue.Dequeue();
            Show(entry.Card, entry.Level, entry.Serial);
        }

        public void Show(Card c, int level, int serial)
        {
            if (c == null)
                return;

            // Reset goes out before the fields clear, so the view drops the old card first. Card
            // stays null until the load completes.
            Raise(IleCertificateChange.Reset);
            Card = null;
            Level = level;
            Serial = serial;

            host.PlaySfx("reveal_immortal_epic");

            Showing = true;
            var generation = ++showGeneration;
            Raise(IleCertificateChange.Opened);

            host.LoadCard(c, () =>
            {
                // A load that finishes after Hide, or after a later Show, is dropped.
                if (!Showing || generation != showGeneration)
                    return;

                Card = c;

                // A level of 0 or less shows the card's maximum level.
                if (Level <= 0)
                    Level = Card.LevelMax;

                Raise(IleCertificateChange.Card);
            });
        }

        public void Hide()
        {
            if (!Showing)
                return;

            Showing = false;
            Raise(IleCertificateChange.Closing);
        }

        public void Closed()
        {
            ShowNextQueued();
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("showing=").Append(Showing).Append(";card=").Append(Card != null ? Card.ID.ToString() : "-");
            sb.Append(";level=").Append(Level).Append(";serial=").Append(Serial).Append(";queued=").Append(queue.Count);
            return sb.ToString();
        }

        void Raise(IleCertificateChange c) => Changed?.Invoke(c);

        public void Dispose() => Changed = null;
    }
}
