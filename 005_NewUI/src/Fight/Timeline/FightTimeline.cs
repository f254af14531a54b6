/*
 * Declares the vocabulary for fight timeline records: round phases, the outcome of an attempted
 * change, a min/max clamp marker, the kind of source behind a change, and the affected stat. It
 * also declares an interface that turns a RoundInput into FightEvent entries.
 */
namespace Fight.Timeline
{
    public enum FightPhase
    {
        Base = 0,
        PowerDamage,
        Attack,
        Fury,
        Verdict,
        Blow,
        PostRound
    }

    public enum FightOutcome
    {
        Applied = 0,
        Stopped,
        Protected,
        Cancelled,
        ConditionFailed,
        AtLimit,
        Copied,
        Unchanged
    }

    public enum FightClamp
    {
        None = 0,
        Min = 1,
        Max = 2
    }

    public enum FightSourceKind
    {
        Printed = 0,
        Bet,
        Ability,
        Bonus,
        Leader,
        Fury,
        Overdose,
        Weather,
        Permanent,
        TeamEffect,
        Damage,
        Verdict,
        Adjustment
    }

    public enum FightStat
    {
        Power = 0,
        Damage,
        Attack,
        Life,
        Pillz
    }

    public interface IRoundTrace
    {
        /// <summary>
        /// Appends events to the caller's list and returns a bool indicating whether it filled
        /// them.
        /// </summary>
        bool TryFill(RoundInput input, System.Collections.Generic.List<FightEvent> into);
    }
}
