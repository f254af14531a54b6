/*
 * Builds one side's round entries in phase order. BuildStats takes printed power and damage
 * through this side's modifiers, the bet and fury. BuildLife takes pillz and life through the bet,
 * the opposing blow and the post-round effects. Each step goes through Add or ApplyModifier and
 * carries on with the value they return. Each stat then ends in a Close call against the side's
 * round figures.
 */
namespace Fight.Timeline
{
    public static partial class RoundTimelineBuilder
    {
        /// <summary>One side's power, damage and attack: printed values, its modifiers, the bet
        /// (attack = power x (pillz + 1)) and fury, each closed on the server's round numbers.</summary>
        static void BuildStats(RoundTimeline tl, RoundInput input, RoundSide s)
        {
            // Printed entries pass the same value as before and after, so each chain starts from
            // the printed number.
            int power = Add(tl, FightPhase.Base, FightSourceKind.Printed, s, FightStat.Power, s.PrintedPower, s.PrintedPower).After;
            int damage = Add(tl, FightPhase.Base, FightSourceKind.Printed, s, FightStat.Damage, s.PrintedDamage, s.PrintedDamage).After;
            foreach (var m in s.Modifiers)
            {
                // Modifiers in this side's list that target the other player are skipped.
                if (m.TargetPlayerID != s.PlayerID) continue;
                if (m.Stat == FightStat.Power) power = ApplyModifier(tl, FightPhase.PowerDamage, s, m, power);
                else if (m.Stat == FightStat.Damage) damage = ApplyModifier(tl, FightPhase.PowerDamage, s, m, damage);
            }
            // Only this close feeds back into the chain: attack below is built from the value
            // Close returns here, while the results of the attack and damage closes are not used.
            power = Close(tl, input, FightPhase.PowerDamage, s, FightStat.Power, power, s.RoundPower);

            // Worked example: power 6 with 2 pillz used gives 6 x 3 = 18; with no pillz, attack
            // equals power.
            int attack = Add(tl, FightPhase.Attack, FightSourceKind.Bet, s, FightStat.Attack, power, power * (s.PillzUsed + 1)).After;
            foreach (var m in s.Modifiers)
                if (m.TargetPlayerID == s.PlayerID && m.Stat == FightStat.Attack) attack = ApplyModifier(tl, FightPhase.Attack, s, m, attack);
            Close(tl, input, FightPhase.Attack, s, FightStat.Attack, attack, s.RoundAttack);

            // Damage modifiers went in during the PowerDamage phase, but damage is closed only
            // here, after the fury bonus that a fury side alone receives.
            if (s.IsFury) damage = Add(tl, FightPhase.Fury, FightSourceKind.Fury, s, FightStat.Damage, damage, damage + input.FuryDamageBonus).After;
            Close(tl, input, FightPhase.Fury, s, FightStat.Damage, damage, s.RoundDamage);
        }

        /// <summary>One side's pillz (bet and fury paid) and life (the winner's blow, then the
        /// post-round effects), closed on the server's totals after the round.</summary>
        static void BuildLife(RoundTimeline tl, RoundInput input, RoundSide s)
        {
            // The opponent is picked by reference: any side that is not input.A is paired with
            // input.A.
            RoundSide other = s == input.A ? input.B : input.A;
            // Example: 10 pillz before, 3 used and a fury cost of 2 gives 5; without fury it gives
            // 7.
            int pillz = Add(tl, FightPhase.Attack, FightSourceKind.Bet, s, FightStat.Pillz, s.PillzBefore,
                s.PillzBefore - s.PillzUsed - (s.IsFury ? input.FuryPillzCost : 0)).After;
            int life = s.LifeBefore;
            // Life drops only when the opponent won and this side did not, by the opponent's
            // RoundDamage. If both or neither won, no blow entry is added.
            if (other.RoundWon && !s.RoundWon)
                life = Add(tl, FightPhase.Blow, FightSourceKind.Damage, s, FightStat.Life, life, life - other.RoundDamage).After;
            // Effects apply in list order; entries for stats other than Life or Pillz add nothing
            // here.
            foreach (var (stat, amount, permanent) in s.PostRound)
            {
                var kind = permanent ? FightSourceKind.Permanent : FightSourceKind.Ability;
                if (stat == FightStat.Life) life = Add(tl, FightPhase.PostRound, kind, s, stat, life, life + amount).After;
                else if (stat == FightStat.Pillz) pillz = Add(tl, FightPhase.PostRound, kind, s, stat, pillz, pillz + amount).After;
            }
            Close(tl, input, FightPhase.PostRound, s, FightStat.Pillz, pillz, s.PillzAfter);
            Close(tl, input, FightPhase.PostRound, s, FightStat.Life, life, s.LifeAfter);
        }
    }
}
