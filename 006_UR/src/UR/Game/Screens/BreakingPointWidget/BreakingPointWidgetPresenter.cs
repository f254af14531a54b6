using System;

namespace UR.Game.Screens.BreakingPointWidget
{
    /// <summary>
    /// The breaking point widget: whether it shows, what a tap does and the lines it displays.
    /// </summary>
    public sealed class BreakingPointWidgetPresenter
    {
        private readonly IBreakingPointHost host;
        public BreakingPointWidgetPresenter(IBreakingPointHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// The lock the place carries, empty when it carries none.
        /// </summary>
        String Lock => host.EncounterLock ?? "";

        /// <summary>
        /// The lock is compared with exact strings; any other value, including empty, is neither
        /// the visa gate nor the ban.
        /// </summary>
        public bool UsesVisaGate => Lock == "visa";

        /// <summary>
        /// The host decides the unlock, told whether the visa gate applies.
        /// </summary>
        public bool Unlocked => host.Unlocked(UsesVisaGate);

        /// <summary>
        /// Behind the visa gate and not yet unlocked.
        /// </summary>
        public bool VisaLocked => UsesVisaGate && !Unlocked;

        /// <summary>
        /// The place carries the automation ban lock.
        /// </summary>
        public bool AutomationBanned => Lock == "automationBan";

        /// <summary>
        /// A visible event shows while unlocked and also while visa-locked, so a locked player
        /// still sees the widget and can tap it to ask for the unlock.
        /// </summary>
        public bool Shown(BreakingPoint bp) => bp != null && bp.Visible && (Unlocked || VisaLocked);

        /// <summary>
        /// An unlocked player under the automation ban sees the widget but cannot encounter the
        /// bot.
        /// </summary>
        public bool CanEncounter => Unlocked && !AutomationBanned;

        /// <summary>
        /// Asks for the unlock while visa-locked, otherwise opens the bot.
        /// </summary>
        public void Tap()
        {
            // Visa-locked taps never reach the bot; they only ask the host for the unlock.
            if (VisaLocked)
            {
                host.RequireUnlocked(UsesVisaGate);
                return;
            }
            host.OpenBot();
        }

        /// <summary>
        /// The clan's name, "?" for a missing or unknown clan.
        /// </summary>
        public string ClanName(int id)
        {
            string n;
            // Ids of zero or below are never looked up; they and lookup misses both give "?".
            return id > 0 && host.TryClanName(id, out n) ? n : "?";
        }

        /// <summary>
        /// The clan's name for a solo raid, the clan and its ally for a duet.
        /// </summary>
        public BpLine InvadersName(BPInvaders iv)
        {
            if (iv == null) return Lit("?");
            if (iv.AllyClanId <= 0) return Lit(ClanName(iv.ClanId));
            // A duet needs an ally id above zero; otherwise the raid counts as solo.
            return Key(T._TAG("{0} and {1}"), ClanName(iv.ClanId), ClanName(iv.AllyClanId));
        }

        /// <summary>
        /// Whether the event carries a named bot.
        /// </summary>
        public bool BotHasName(BreakingPoint bp)
        {
            // Expects a non-null event; a bot with an empty name counts as unnamed.
            return bp.Invasion != null && bp.Invasion.Bot != null
                && !String.IsNullOrEmpty(bp.Invasion.Bot.Name);
        }

        /// <summary>
        /// The bot's own name, or the invaders' when the bot has none.
        /// </summary>
        public BpLine BotName(BreakingPoint bp)
        {
            if (!BotHasName(bp)) return InvadersName(bp.Invaders);
            return Lit(bp.Invasion.Bot.Name);
        }

        public BpLine Title(BreakingPoint bp)
        {
            // States are matched as exact strings; an unknown state falls back to the generic
            // title.
            switch (bp.State)
            {
                case "gauge":     return Key(T._TAG("Neighbourhood tension"));
                case "gaugeFull": return Key(T._TAG("Maximum tension!"));
                case "countdown":
                    // Only a countdown against invaders of the "oculus" archetype gets its own
                    // title.
                    if (bp.Invaders != null && bp.Invaders.Archetype == "oculus")
                        return Key(T._TAG("Oculus strikes back"));
                    return Key(T._TAG("Breaking point!"));
                // The title's two placeholders are left unfilled here, with no arguments attached.
                case "invasion":  return Key(T._TAG("{0} invades {1}"));
                case "retreat":   return Key(T._TAG("The bot is retreating."));
                case "recap":     return Key(T._TAG("The invasion is over."));
                default:          return Key(T._TAG("Breaking point"));
            }
        }

        public string FreeFightName => host.FreeFightName;

        /// <summary>
        /// The detail line under the title, per state.
        /// </summary>
        public BpLine Sub(BreakingPoint bp)
        {
            switch (bp.State)
            {
                case "gauge":
                case "gaugeFull":
                {
                    var g = bp.Gauge;
                    if (g == null) return Lit("");
                    // With escalation text, a gauge at 40 reads "<text> · 40%"; without it, "40%".
                    return Lit(!String.IsNullOrEmpty(g.EscalationText)
                        ? g.EscalationText + " · " + g.Percent + "%"
                        : g.Percent + "%");
                }
                case "countdown":
                    // Before the invasion data arrives, the countdown shows who is coming instead
                    // of a timer.
                    return bp.Invasion != null
                        ? Tick(T._TAG("Invasion in {0}"), bp.Invasion.StartsAt)
                        : InvadersName(bp.Invaders);
                case "invasion":
                    return bp.Invasion != null
                        ? Key(T._TAG("{0} / {1} rewarded wins"),
                              bp.Invasion.MyWins.ToString(),
                              bp.Invasion.WinsPerPlayer.ToString())
                        : Lit("");
                case "retreat":   return InvadersName(bp.Invaders);
                case "recap":     return bp.Recap != null ? Key(T._TAG("{0} players beat the bot"), bp.Recap.Winners.ToString()) : Lit("");
                default:          return Lit("");
            }
        }

        /// <summary>
        /// The ticking end-of-invasion line; null when locked or not invading.
        /// </summary>
        public BpLine EndsIn(BreakingPoint bp, bool locked)
        {
            // Null rather than an empty line, so the caller can leave the row out.
            if (locked || bp.State != "invasion" || bp.Invasion == null) return null;
            return Tick(T._TAG("Ends in {0}"), bp.Invasion.EndsAt);
        }

        /// <summary>
        /// The widget's state and lines as one string, for tests.
        /// </summary>
        public string Snapshot(BreakingPoint bp)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("shown=").Append(Shown(bp))
              .Append(";locked=").Append(VisaLocked)
              .Append(";encounter=").Append(CanEncounter);
            if (bp != null)
            {
                sb.Append(";title=").Append(Describe(Title(bp)))
                  .Append(";sub=").Append(Describe(Sub(bp)));
                // Passes the visa lock as the lock, matching what the widget shows.
                var e = EndsIn(bp, VisaLocked);
                sb.Append(";ends=").Append(e != null ? Describe(e) : "-");
            }
            return sb.ToString();
        }

        public static string Describe(BpLine l)
        {
            // A line with no key is a literal, so its text is printed instead.
            if (l.Key == null) return "lit:" + l.Literal;
            var s = l.Key;
            // Args is never null for lines built through Key; lines made otherwise need it set
            // before this runs.
            if (l.Args.Length > 0)
                s += "(" + String.Join(",", l.Args) + ")";
            if (l.Ticking) s += "@" + l.TicksUntil;
            return s;
        }

        private static BpLine Key(string key, params string[] args)
        {
            return new BpLine { Key = key, Args = args };
        }

        private static BpLine Lit(string text)
        {
            return new BpLine { Literal = text ?? "" };
        }

        private static BpLine Tick(string key, long until)
        {
            return new BpLine { Key = key, Ticking = true, TicksUntil = until };
        }
    }
}
