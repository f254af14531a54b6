/*
 * Turns server prize text into tile descriptions and holds the open state of a rewards preview
 * window. FromServerLines trims the lines, lifts a leading rule line, and runs each line and each
 * extra jackpot line through ParseServerLine. That method strips the chance, quantity and note out
 * of the text, then builds a card, draw, currency or back tile from the card links and sprite
 * names that are left. Open counts regular and jackpot tiles from caller flags, stores the title,
 * subtitle, rule and an optional action, and raises Changed. Claim and OpenCardInfo hide the
 * window through the host before acting, and Closed only clears IsOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UR.Game.Screens.RewardsPreview
{
    // Aperçu des récompenses : chaque lot devient une tuile, les gros lots sont comptés à part.

    public sealed class PrizeLine
    {
        /// <summary>
        /// Set by ParseServerLine to Card, Draw, Currency or Back; the kind decides which of the
        /// fields below carry data.
        /// </summary>
        public PrizeVisualKind Kind;

        public Card Card; // Kind == Card
        public List<Card> Pool; // Kind == Draw
        public List<string> Icons = new List<string>(); // sprite names, in line order
        public string Label; // literal label, mutually exclusive with LabelKey / LabelKeys
        public string LabelKey; // Kind == Draw
        public int LabelArg;
        public List<string> LabelKeys; // Kind == Back, edition names in line order
        public string LabelSeparator; // " / " between two editions, " " otherwise
        public string Note; // parenthesised provenance, never part of the label
        public string Tag; // exact server chance label, e.g. "72%", never estimated locally
        public bool Jackpot;
        /// <summary>
        /// Stays 1 for card and draw tiles; a quantity that fails to parse leaves 0, since
        /// int.TryParse sets its result to 0 on failure.
        /// </summary>
        public int Qty = 1;
        /// <summary>
        /// Set to true only on currency tiles.
        /// </summary>
        public bool Komik;
    }

    /// <summary>One jackpot the server reported, with its own lines.</summary>
    public sealed class PrizeExtra
    {
        public string Note;
        public IEnumerable<string> Lines; // ordinary recap line syntax, the server's own words
        /// <summary>
        /// Copied onto every tile built from Lines, replacing whatever ParseServerLine set.
        /// </summary>
        public bool Jackpot;
    }

    public sealed class RewardsPreviewPresenter : IDisposable
    {
        public static readonly string JackpotKey = T._TAG("The jackpot");

        public static readonly string DrawKey = T._TAG("1 character drawn among these {0}");

        public static readonly string StickerKey = T._TAG("Sticker");

        public static readonly string CloseKey = T._TAG("Close");

        /// <summary>
        /// Captures the numeric id in a "card:123" link.
        /// </summary>
        private static readonly Regex CardLinkRx = new Regex(@"card:(\d+)");
        private static readonly Regex SpriteRx = new Regex(@"<sprite name=""?([a-z]+)");
        /// <summary>
        /// Group 2 is the percentage and group 1 any text before it inside the same parentheses;
        /// "(chance 72 %)" gives "72".
        /// </summary>
        private static readonly Regex RateRx = new Regex(@"\(([^()]*?)(\d+(?:[.,]\d+)?)\s*%\s*\)");

        // The server writes thousands with thin spaces/nbsp too, not just regular spaces;
        // ParseServerLine keeps only the digits of the amount.
        private static readonly Regex QtyRx = new Regex(@":\s*(\d[\d\s\u00A0\u202F.,]*)\s*$");
        private static readonly Regex TagRx = new Regex(@"<[^>]+>");
        /// <summary>
        /// Only parenthesised text of 12 or more characters, with no nested parentheses or markup,
        /// counts as a note; shorter groups stay in the label.
        /// </summary>
        private static readonly Regex NoteRx = new Regex(@"\(([^()<>]{12,})\)");
        /// <summary>
        /// Sprite names that turn a line into a currency tile when they come first.
        /// </summary>
        private static readonly HashSet<string> Currencies = new HashSet<string> {"clintz", "credits", "xp"};

        public int Regular { get; private set; }

        public int Jackpots { get; private set; }

        public bool HasAction { get; private set; }

        public bool IsOpen { get; private set; }

        public event Action<RewardsPreviewChange> Changed;

        private readonly IRewardsPreviewData data;
        private readonly IRewardsPreviewHost host;
        private Action pendingAction;

        public string Title { get; private set; } = "";

        public string Sub { get; private set; } = "";

        public string Rule { get; private set; } = "";

        public RewardsPreviewPresenter(IRewardsPreviewData data, IRewardsPreviewHost host)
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

        public bool SubVisible => !string.IsNullOrEmpty(Sub);

        public bool RuleVisible => !string.IsNullOrEmpty(Rule);

        /// <summary>
        /// More than four regular tiles, e.g. five, switches to the wide layout.
        /// </summary>
        public bool Wide { get { return Regular > 4; } }

        public Card KnownCard(Card c)
        {
            Card known;
            // Prefers the data source's card with the same ID, falling back to the given card when
            // none is known.
            return data.TryCard(c.ID, out known) ? known : c;
        }

        public bool TrySticker(int id, out Sticker sticker)
        {
            return data.TrySticker(id, out sticker) && sticker != null;
        }

        public static bool IsRuleLine(string s)
        {
            // A rule line carries no markup, no percent sign and no trailing ": amount"; "Win 3
            // rounds" qualifies, "Clintz: 500" does not.
            return s.IndexOf('<') < 0 && s.IndexOf('%') < 0 && !QtyRx.IsMatch(s);
        }

        /// <summary>Server prize lines become visual tiles; a leading rule line is lifted out.
        /// No "(XX%)" left over in the displayed wording.</summary>
        public List<PrizeLine> FromServerLines(IEnumerable<string> lines, IEnumerable<PrizeExtra> extras, bool shortLabels, out string rule)
        {
            var src = new List<string>();
            if (lines != null)
            {
                foreach (var l in lines)
                {
                    if (!string.IsNullOrWhiteSpace(l))
                    {
                        src.Add(l.Trim());
                    }
                }
            }

            rule = null;
            // Only the first line is tested, so a rule-like line further down is parsed as a
            // prize.
            if (src.Count > 0 && IsRuleLine(src[0]))
            {
                // Leading bullets, dashes and spaces are trimmed from the lifted rule.
                rule = src[0].TrimStart('·', '-', ' ');
                src.RemoveAt(0);
            }

            var list = new List<PrizeLine>();
            foreach (var l in src)
            {
                list.Add(ParseServerLine(l, shortLabels));
            }

            if (extras != null)
            {
                foreach (var extra in extras)
                {
                    if (extra?.Lines == null)
                    {
                        continue;
                    }

                    // Extra jackpot lines build tiles exactly like the ordinary lines.
                    foreach (var l in extra.Lines)
                    {
                        // Rule-like lines inside extras are dropped rather than lifted.
                        if (string.IsNullOrWhiteSpace(l) || IsRuleLine(l))
                        {
                            continue;
                        }

                        var pl = ParseServerLine(l.Trim(), shortLabels);
                        // The extra's note leads the line's own note.
                        pl.Note = string.IsNullOrEmpty(pl.Note) ? extra.Note : $"{extra.Note} · {pl.Note}";
                        pl.Jackpot = extra.Jackpot;
                        list.Add(pl);
                    }
                }
            }

            return list;
        }

        public PrizeLine ParseServerLine(string line, bool shortLabels)
        {
            line = line ?? "";
            string tag = null;
            var rm = RateRx.Match(line);
            if (rm.Success)
            {
                // A 100 percent chance gets no tag, but its parentheses are still removed.
                if (rm.Groups[2].Value != "100")
                {
                    tag = rm.Groups[2].Value + "%";
                }

                // Replace removes every rate group, while the tag comes from the first one only.
                line = RateRx.Replace(line, "").Trim();
            }

            var qty = 1;
            var qm = QtyRx.Match(line);
            if (qm.Success)
            {
                // Keeps only digits, so "1 500", "1.500" and "1,500" all give 1500; the line is
                // then cut where ": amount" began, leaving e.g. "Clintz" from "Clintz: 1 500".
                var digits = new StringBuilder();
                var amount = qm.Groups[1].Value;
                for (var i = 0; i < amount.Length; i++)
                {
                    var c = amount[i];
                    if (char.IsDigit(c))
                    {
                        digits.Append(c);
                    }
                }

                int.TryParse(digits.ToString(), out qty);
                line = line.Substring(0, qm.Index).Trim();
            }

            // QtyRx needs a digit after the colon, so a bare trailing colon survives until here
            // and is dropped.
            if (line.EndsWith(":"))
            {
                line = line.Substring(0, line.Length - 1).Trim();
            }

            // A long parenthesised note is provenance, not a prize.
            string note = null;
            var nm = NoteRx.Match(line);
            if (nm.Success)
            {
                note = nm.Groups[1].Value.Trim();
                // The note comes from the first match; Replace drops every matching group from the
                // line.
                line = NoteRx.Replace(line, "").Trim();
            }

            var cards = new List<Card>();
            foreach (Match m in CardLinkRx.Matches(line))
            {
                // Ids the data source does not know are skipped, so a line with two links but one
                // known card becomes a single-card tile.
                if (int.TryParse(m.Groups[1].Value, out var id) && data.TryCard(id, out var card))
                {
                    cards.Add(card);
                }
            }

            if (cards.Count == 1)
            {
                return new PrizeLine {Kind = PrizeVisualKind.Card, Card = cards[0], Label = cards[0].Name, Tag = tag};
            }

            // Two or more known cards make a draw tile labelled with DrawKey and the pool size.
            if (cards.Count > 1)
            {
                return new PrizeLine {Kind = PrizeVisualKind.Draw, Pool = cards, LabelKey = DrawKey, LabelArg = cards.Count, Tag = tag};
            }

            var icons = new List<string>();
            foreach (Match m in SpriteRx.Matches(line))
            {
                icons.Add(m.Groups[1].Value);
            }

            // Lines led by a currency sprite become currency tiles.
            if (icons.Count > 0 && Currencies.Contains(icons[0]))
            {
                // Markup is stripped and surrounding parentheses trimmed, so only leftover text
                // stays; the note is appended after " · ", or stands alone when nothing is left.
                var tail = TagRx.Replace(line, "").Trim().Trim('(', ')').Trim();
                if (!string.IsNullOrEmpty(note))
                {
                    tail = string.IsNullOrEmpty(tail) ? note : $"{tail} · {note}";
                }

                return new PrizeLine {Kind = PrizeVisualKind.Currency, Icons = icons, Qty = qty, Komik = true, Note = string.IsNullOrEmpty(tail) ? null : tail, Tag = tag};
            }

            // Any other line becomes a back tile that keeps the cleaned text as its label; it
            // counts as a jackpot when any sprite is "legendary".
            var line2 = new PrizeLine {Kind = PrizeVisualKind.Back, Icons = icons, Qty = qty, Label = line, Note = note, Tag = tag, Jackpot = icons.Contains("legendary")};
            if (shortLabels)
            {
                ShortDrawLabel(line, icons, line2);
            }

            return line2;
        }

        public static string EditionKey(string sprite)
        {
            // Maps an edition sprite name to its label key; any other name returns null, which
            // makes ShortDrawLabel keep the literal label.
            switch (sprite)
            {
                case "common":
                    return T._TAG("Common");
                case "uncommon":
                    return T._TAG("Uncommon");
                case "rare":
                    return T._TAG("Rare");
                case "legendary":
                    return T._TAG("Legendary");
                case "collector":
                    return T._TAG("Collector");
                case "andromeda":
                    return T._TAG("Andromeda");
                case "knight":
                    return T._TAG("Knight Blaze");
                case "void":
                    return T._TAG("Void");
                case "cold":
                    return T._TAG("Cold");
                case "glam":
                    return T._TAG("Glam");
                case "arcade":
                    return T._TAG("Arcade");
                case "prismatic":
                    return T._TAG("Prismatic");
                case "savage":
                    return T._TAG("Savage");
                case "golden":
                    return T._TAG("Golden aura");
                case "sapphire":
                    return T._TAG("Sapphire deep blue");
                case "frost":
                    return T._TAG("Frost Platinum");
                case "wonder":
                    return T._TAG("Wonder spectrum");
                default:
                    return null;
            }
        }

        private static void ShortDrawLabel(string line, List<string> icons, PrizeLine into)
        {
            // Text before the first sprite tag is dropped from the label.
            var sp = line.IndexOf("<sprite", StringComparison.Ordinal);
            if (sp < 0)
            {
                return;
            }

            var label = line.Substring(sp).Trim();
            into.Label = label;
            // Keys replace the literal label only when the text is nothing but sprite tags and
            // slashes.
            if (icons.Count == 0 || TagRx.Replace(label, "").Trim().Trim('/').Trim().Length > 0)
            {
                return;
            }

            var keys = new List<string>();
            foreach (var k in icons)
            {
                var key = EditionKey(k);
                if (key == null)
                {
                    return;
                }

                keys.Add(key);
            }

            into.Label = null;
            into.LabelKeys = keys;
            // Example: "<sprite name=rare> / <sprite name=legendary>" gives the Rare and Legendary
            // keys joined by " / ".
            into.LabelSeparator = label.Contains("/") ? " / " : " ";
        }

        public static string TileClass(bool jackpot, int regular)
        {
            // A jackpot tile ignores the count; a regular tile gets " solo" only when it is the
            // one regular tile.
            return jackpot ? "rwp-tile jackpot" : "rwp-tile" + (regular == 1 ? " solo" : "");
        }

        public static string LabelClass(string label)
        {
            // Labels of 12 characters or fewer, or any label with markup, keep the base class.
            return label.Length <= 12 || label.IndexOf('<') >= 0 ? "rwp-l" : "rwp-l long";
        }

        public static long DealDelayMs(int index)
        {
            // Staggers tile entrances: index 0 waits 60 ms, index 3 waits 270 ms.
            return 60 + 70 * index;
        }

        public void Open(string title, string sub, string rule, IList<bool> jackpots, bool hasActionLabel, Action action)
        {
            // Null inputs become empty strings; an empty Sub or Rule hides that line through
            // SubVisible and RuleVisible.
            Title = title ?? "";
            Sub = sub ?? "";
            Rule = (rule ?? "").ToUpperInvariant();
            Regular = 0;
            Jackpots = 0;
            // Each flag counts one tile, true as a jackpot and false as regular; a null list
            // counts none.
            if (jackpots != null)
            {
                foreach (var jp in jackpots)
                {
                    if (jp)
                    {
                        Jackpots++;
                    }
                    else
                    {
                        Regular++;
                    }
                }
            }

            // The action is kept only when the caller also has a label for it.
            HasAction = hasActionLabel && action != null;
            pendingAction = HasAction ? action : null;
            IsOpen = true;
            Changed?.Invoke(RewardsPreviewChange.Opened);
        }

        /// <summary>Reclamer puis fermer : la fenêtre ferme avant l’action.</summary>
        public void Claim()
        {
            var action = pendingAction;
            // Cleared before hiding, so a second Claim invokes nothing.
            pendingAction = null;
            host.Hide();
            action?.Invoke();
        }

        /// <summary>« Voir la carte »: the preview hides, the card shows.</summary>
        public void OpenCardInfo(Card card)
        {
            host.Hide();
            host.ShowCardInfo(card);
        }

        public void Closed()
        {
            // Only clears the flag; no Changed event is raised.
            IsOpen = false;
        }

        public string Snapshot()
        {
            var s = new StringBuilder();
            s.Append("open=").Append(IsOpen).Append(";title=").Append(Title).Append(";sub=").Append(Sub);
            s.Append(";rule=").Append(Rule).Append(";regular=").Append(Regular).Append(";jackpots=").Append(Jackpots);
            s.Append(";wide=").Append(Wide).Append(";action=").Append(HasAction);
            return s.ToString();
        }

        public void Dispose()
        {
            Changed = null;
        }
    }
}
