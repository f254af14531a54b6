/*
 * Rebuilds a per-round list of fight events for two players: stat changes, the round verdict and
 * life changes. Build first offers the event list to an optional trace. If the trace fills it, the
 * timeline is marked as server-sourced and returned as is. Otherwise BuildStats runs for side A
 * then side B, one verdict event is added, and BuildLife runs for A then B, so events follow that
 * order. ApplyModifier records limited ability changes, Close adds an adjustment event where a
 * rebuilt value differs from the server's, and RoundTimeline.Final reads a player's resulting stat
 * back from the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fight.Timeline
{
    /// <summary>
    /// One timeline step: which phase and source moved which stat of which player from Before to
    /// After, with any limit hit and the outcome; verdict events fill WinnerPlayerID and Rule
    /// instead.
    /// </summary>
    public sealed class FightEvent
    {
        public FightPhase Phase;
        public FightSourceKind SourceKind;
        public int SourceCardID;
        public int AbilityID;
        public int TargetPlayerID;
        public FightStat Stat;
        public int Before, After;
        public FightClamp Clamp;
        public FightOutcome Outcome;
        public int WinnerPlayerID;
        public string Rule;

        /// <summary>
        /// Signed change, e.g. Before 5 and After 3 give -2; for a clamped event this is the
        /// clamped change, not the requested amount.
        /// </summary>
        public int Delta => After - Before;

        public override string ToString()
        {
            // Clamp and Rule are appended with a leading space only when set, so an ordinary
            // event's text ends at its outcome.
            return string.Format("[{0}] {1}#{2}/{3} p{4} {5} {6}->{7} {8}{9}{10}",
                Phase, SourceKind, SourceCardID, AbilityID, TargetPlayerID, Stat, Before, After, Outcome,
                Clamp != FightClamp.None ? " " + Clamp : "",
                Rule != null ? " " + Rule : "");
        }
    }

    /// <summary>
    /// Events stay in the order they were added; FromServerTrace is true only when a trace supplied
    /// them.
    /// </summary>
    public sealed class RoundTimeline
    {
        public int BattleID, Round;
        public bool FromServerTrace;
        public readonly List<FightEvent> Events = new();

        /// <summary>
        /// Counts adjustment events, such as those Close adds when a rebuilt value differs from the
        /// server's, so zero means no reconciliation was recorded.
        /// </summary>
        public int AdjustmentCount
        {
            get
            {
                int n = 0;
                foreach (var e in Events)
                {
                    if (e.SourceKind == FightSourceKind.Adjustment) n++;
                }
                return n;
            }
        }

        /// <summary>The last applied value of a stat for a player; the first Before when nothing applied,
        /// the fallback when the stat never appears.</summary>
        public int Final(int playerID, FightStat stat, int fallback = 0)
        {
            int value = fallback;
            bool seen = false;
            foreach (var e in Events)
            {
                // Verdict events target no stat, so they are skipped along with events for other
                // players or stats.
                if (e.TargetPlayerID != playerID || e.Stat != stat || e.SourceKind == FightSourceKind.Verdict) continue;
                // The first matching event seeds the value with its Before, so a stat that was
                // touched but never applied returns its starting value rather than the fallback.
                if (!seen) { value = e.Before; seen = true; }
                // Unchanged events keep the previous value, e.g. 4->6 Applied then 6->6 Unchanged
                // yields 6.
                if (e.Outcome == FightOutcome.Applied || e.Outcome == FightOutcome.AtLimit) value = e.After;
            }
            return value;
        }
    }

    public sealed class RoundModifier
    {
        public int SourceCardID;
        public int AbilityID;
        public int TargetPlayerID;
        public FightStat Stat;
        public int Amount;
        public FightSourceKind SourceKind = FightSourceKind.Ability;
        /// <summary>
        /// A limit of -1, or any negative value, means no limit, because ApplyModifier only checks
        /// a limit that is zero or more.
        /// </summary>
        public int Min = -1, Max = -1;
    }

    public sealed class RoundSide
    {
        public int PlayerID;
        public int CardID;
        public int PrintedPower, PrintedDamage;
        public int PillzUsed;
        public bool IsFury;
        public int RoundPower, RoundAttack, RoundDamage;
        public bool RoundWon;
        public int LifeBefore, LifeAfter;
        public int PillzBefore, PillzAfter;
        public readonly List<(FightStat, int, bool)> PostRound = new();
        public readonly List<RoundModifier> Modifiers = new();
    }

    public sealed class RoundInput
    {
        public int BattleID, Round;
        public RoundSide A, B;
        public int FuryPillzCost = 3;
        public int FuryDamageBonus = 2;
    }

    public static partial class RoundTimelineBuilder
    {
        /// <summary>Receives log lines when the rebuild and the server disagree. The default
        /// writes a Unity warning.</summary>
        public static Action<string> Log = msg => Debug.LogWarning(msg);

        public static RoundTimeline Build(RoundInput input, IRoundTrace trace = null)
        {
            var tl = new RoundTimeline { BattleID = input.BattleID, Round = input.Round };
            // When TryFill returns true, its events are the whole timeline and the rebuild is
            // skipped.
            if (trace != null && trace.TryFill(input, tl.Events)) { tl.FromServerTrace = true; return tl; }

            foreach (var s in new[] { input.A, input.B })
            {
                BuildStats(tl, input, s);
            }
            // The verdict event sits between both sides' stat events and both sides' life events.
            BuildVerdict(tl, input);
            foreach (var s in new[] { input.A, input.B })
            {
                BuildLife(tl, input, s);
            }
            return tl;
        }

        /// <summary>Applies an ability add/subtract. A decrease that would go below Min, or an
        /// increase that would go above Max, stops at that limit (never moving the value the
        /// other way) and records which limit applied. The event carries the real Before/After.</summary>
        static int ApplyModifier(RoundTimeline tl, FightPhase phase, RoundSide s, RoundModifier m, int before)
        {
            // Only a decrease is checked against Min and only an increase against Max.
            int after = before + m.Amount;
            var clamp = FightClamp.None;
            // E.g. before 2, Amount -5, Min 0: after -3 falls below 0, so after becomes Min(2, 0)
            // = 0. If before were already -1, Min keeps -1, so the value is never pushed up.
            if (m.Amount < 0 && m.Min >= 0 && after < m.Min) { after = Mathf.Min(before, m.Min); clamp = FightClamp.Min; }
            // E.g. before 8, Amount +4, Max 10 gives 10; a value already above Max stays where it
            // is.
            if (m.Amount > 0 && m.Max >= 0 && after > m.Max) { after = Mathf.Max(before, m.Max); clamp = FightClamp.Max; }
            // Outcome is Unchanged when the limit absorbs the whole change, even though Clamp
            // still records the limit.
            tl.Events.Add(new FightEvent {
                Phase = phase,
                SourceKind = m.SourceKind,
                SourceCardID = m.SourceCardID,
                AbilityID = m.AbilityID,
                TargetPlayerID = s.PlayerID,
                Stat = m.Stat,
                Before = before,
                After = after,
                Clamp = clamp,
                Outcome = after == before ? FightOutcome.Unchanged : FightOutcome.Applied
            });
            // Returns the new value so callers can feed it in as the next modifier's before.
            return after;
        }

        /// <summary>When the rebuild differs from the server, trust the server number: add an
        /// adjustment event from the rebuilt value to the server value and log the disagreement.</summary>
        static int Close(RoundTimeline tl, RoundInput input, FightPhase phase, RoundSide s,
            FightStat stat, int rebuilt, int server)
        {
            // Matching values add no event and log nothing.
            if (rebuilt == server) return server;
            // The adjustment runs from rebuilt to server, e.g. rebuilt 7 and server 5 give an
            // event with Delta -2.
            Add(tl, phase, FightSourceKind.Adjustment, s, stat, rebuilt, server);
            // Log is called null-conditionally, so setting it to null silences these messages.
            Log?.Invoke($"[RoundTimeline] battle {input.BattleID} round {input.Round} " +
                $"player {s.PlayerID} {stat}: rebuilt {rebuilt}, server {server}");
            return server;
        }

        static void BuildVerdict(RoundTimeline tl, RoundInput input)
        {
            // A wins if its flag is set, even when B's flag is set too; with neither flag set,
            // WinnerPlayerID becomes 0.
            var winner = input.A.RoundWon ? input.A : input.B.RoundWon ? input.B : null;
            // The rule depends only on whether the two round attacks differ, not on the RoundWon
            // flags.
            var rule = input.A.RoundAttack != input.B.RoundAttack ? "attack" : "tie";
            tl.Events.Add(new FightEvent {
                Phase = FightPhase.Verdict,
                SourceKind = FightSourceKind.Verdict,
                WinnerPlayerID = winner?.PlayerID ?? 0,
                Rule = rule
            });
        }

        static FightEvent Add(RoundTimeline tl, FightPhase phase, FightSourceKind kind, RoundSide s,
            FightStat stat, int before, int after)
        {
            var e = new FightEvent {
                Phase = phase,
                SourceKind = kind,
                SourceCardID = kind == FightSourceKind.Ability || kind == FightSourceKind.Bet || kind == FightSourceKind.Fury ? s.CardID : 0,
                TargetPlayerID = s.PlayerID,
                Stat = stat,
                Before = before,
                After = after
            };
            tl.Events.Add(e);
            return e;
        }

        /// <summary>Reads an ability as a plain stat modifier. Anything conditional, inverted,
        /// linked, requirement-gated or with a special action returns false. AttributeAction
        /// gives the sign, Value gives the magnitude.</summary>
        public static bool TryReadSimpleModifier(AbilityData d, FightSourceKind kind,
            int sourceCardID, int abilityID, int ownerPlayerID, int opponentPlayerID,
            out RoundModifier mod)
        {
            mod = null;
            // Value must be positive because the sign comes from AttributeAction, not from Value.
            if (d == null || d.Value <= 0 || d.IsInverted) return false;
            if (d.PositionRequirement != AbilitiesConfig.POSITION_REQUIREMENT.ANY
                || d.PreviousRoundRequirement != AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.ANY
                || d.CurrentRoundRequirement != AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.ANY) return false;
            if (d.ClanRequirement != null && d.ClanRequirement.Count > 0
                || d.PreviousClanRequirement != null && d.PreviousClanRequirement.Count > 0
                || d.OpponentClanRequirement != null && d.OpponentClanRequirement.Count > 0) return false;
            // An empty BetPillzLink, or "no", counts as not linked.
            if (!string.IsNullOrEmpty(d.BetPillzLink) && d.BetPillzLink != "no") return false;
            if (d.IsSupport || d.IsAntiSupport || d.IsOverdrive || d.IsDivide || d.IsLifeLinked
                || d.IsPillzLinked || d.IsLostLifeLinked || d.IsLostPillzLinked
                || d.IsOpponentStarsLinked || d.IsClanmatesCountLinked || d.IsAntiClanmatesCountLinked
                || d.IsPermanent || d.IsImmediatePermanent) return false;
            if (d.SpecialAction != AbilitiesConfig.SPECIAL_ACTION.NONE) return false;

            // Any action other than INCREASE or DECREASE gives sign 0 and is rejected.
            int sign = d.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE ? 1
                     : d.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.DECREASE ? -1 : 0;
            if (sign == 0) return false;
            FightStat stat;
            switch (d.AttributeAffected)
            {
                // PILLZ maps to the Power stat.
                case AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ: stat = FightStat.Power; break;
                case AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES: stat = FightStat.Damage; break;
                case AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK: stat = FightStat.Attack; break;
                default: return false;
            }
            int target;
            switch (d.SideAffected)
            {
                case AbilitiesConfig.SITE_AFFECTED.PLAYER: target = ownerPlayerID; break;
                case AbilitiesConfig.SITE_AFFECTED.OPPONENT: target = opponentPlayerID; break;
                default: return false;
            }
            // E.g. DECREASE with Value 3 gives Amount -3; ValueMin and ValueMax become the limits
            // that ApplyModifier enforces.
            mod = new RoundModifier {
                SourceKind = kind, SourceCardID = sourceCardID, AbilityID = abilityID,
                TargetPlayerID = target, Stat = stat, Amount = sign * d.Value,
                Min = d.ValueMin, Max = d.ValueMax
            };
            return true;
        }

    }
}
