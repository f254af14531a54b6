/*
 * Checks on the client whether an ability's conditions hold, and previews a card's attack.
 * IsAbilityInHandRequirementsMet covers what is known before a card is played: clans held, the
 * previous round's card and outcome, and the pillz bet. IsAbilityRequirementsMet runs those checks
 * first, then adds position, index, opponent clan and current-round outcome once both cards are on
 * the board. PreviewOwnStats applies the card's own ability and bonus whose in-hand checks pass.
 * The special-action helpers read the card played in the current round through BattleMng's battle
 * rather than a passed one.
 */
using System.Collections.Generic;

/// <summary>
/// The client's reading of the ability rules, for feedback only (greyed texts, previews, stop
/// and tie-break effects); the server resolves the round.
/// </summary>
public static class AbilityFeedbackHandler
{
    static PlayerInBattle Side(Battle battle, bool isPlayer) { return battle == null ? null : isPlayer ? battle.Player : battle.Opponent; }
    /// <summary>
    /// Current reads round index LocalRound - 1 and Previous reads LocalRound - 2, so with
    /// LocalRound 3 they read indexes 2 and 1.
    /// </summary>
    static CardInBattle Current(Battle battle, bool isPlayer) { return battle == null ? null : Battle.GetCardPlayedInRound(Side(battle, isPlayer), battle.LocalRound - 1); }
    static CardInBattle Previous(Battle battle, bool isPlayer) { return battle == null ? null : Battle.GetCardPlayedInRound(Side(battle, isPlayer), battle.LocalRound - 2); }
    /// <summary>
    /// An infiltrated clan (ID above 0) replaces the card's own clan for every clan test.
    /// </summary>
    static int ClanOf(CardInBattle c) { return c.InfiltratedClanID > 0 ? c.InfiltratedClanID : c.ClanID; }
    static bool Empty(List<int> l) { return l == null || l.Count == 0; }

    /// <summary>
    /// The bet counts the free pillz: "more" holds up to ValueCondition, "less" from it on.
    /// </summary>
    public static bool IsPillzPlayedRequirementMet(Battle battle, bool isPlayerAbility, AbilityData aD, int pillzPlayed)
    {
        // No link, an empty link or "no" means there is no bet condition.
        if (aD == null || string.IsNullOrEmpty(aD.BetPillzLink) || aD.BetPillzLink == "no") return true;
        int bet = pillzPlayed + 1;
        // Example with ValueCondition 3: 2 pillz played gives bet 3, so "more" passes and "less"
        // passes; 3 pillz gives bet 4, so "more" fails. A link other than "more" or "less" passes.
        return aD.BetPillzLink == "more" ? bet <= aD.ValueCondition : aD.BetPillzLink != "less" || bet >= aD.ValueCondition;
    }

    /// <summary>
    /// Conditions known while the card is still in the hand: clans in the hand, the card played
    /// the round before and its outcome.
    /// </summary>
    public static bool HasInHandRequirements(AbilityData aD)
    {
        // True as soon as any one of the three in-hand conditions is set.
        return aD != null && (!Empty(aD.ClanRequirement) || !Empty(aD.PreviousClanRequirement)
            || aD.PreviousRoundRequirement != AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.ANY);
    }

    public static bool IsAbilityInHandRequirementsMet(Battle battle, int infiltratedClanID, bool isPlayerAbility, AbilityData aD, bool playedInPreviousRound, int pillzPlayed)
    {
        // A card spent in an earlier round keeps its text as it was played.
        if (aD == null || playedInPreviousRound) return true;
        PlayerInBattle side = Side(battle, isPlayerAbility);
        // Without a battle side there is nothing to test, so the text is not greyed.
        if (side == null) return true;

        // Every listed clan must be found among the side's characters. A card also counts when its
        // infiltrated clan equals the given infiltratedClanID and that ID is above 0.
        if (!Empty(aD.ClanRequirement))
            foreach (int clanID in aD.ClanRequirement)
                if (!side.CharacterList.Exists(c => ClanOf(c) == clanID || c.InfiltratedClanID == infiltratedClanID && infiltratedClanID > 0)) return false;

        CardInBattle previous = Previous(battle, isPlayerAbility);
        // When there is no previous card, any previous-clan or previous-outcome condition fails.
        if (!Empty(aD.PreviousClanRequirement) && (previous == null || !aD.PreviousClanRequirement.Contains(ClanOf(previous)))) return false;
        if (aD.PreviousRoundRequirement == AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.WIN && (previous == null || !previous.RoundWon)) return false;
        if (aD.PreviousRoundRequirement == AbilitiesConfig.PREVIOUS_ROUND_REQUIREMENT.LOSE && (previous == null || previous.RoundWon)) return false;

        // The bet check runs last, after the clan and previous-round checks.
        return IsPillzPlayedRequirementMet(battle, isPlayerAbility, aD, pillzPlayed);
    }

    /// <summary>
    /// All conditions, once both cards of the round are on the board.
    /// </summary>
    public static bool IsAbilityRequirementsMet(Battle battle, int infiltratedClanID, bool isPlayerAbility, AbilityData aD, int pillzPlayed)
    {
        // A null ability fails here, whereas the in-hand check lets it pass.
        if (aD == null) return false;
        // playedInPreviousRound is passed as false, so the in-hand conditions are always tested
        // again.
        if (!IsAbilityInHandRequirementsMet(battle, infiltratedClanID, isPlayerAbility, aD, false, pillzPlayed)) return false;

        CardInBattle own = Current(battle, isPlayerAbility);
        CardInBattle opp = Current(battle, !isPlayerAbility);
        if (aD.PositionRequirement == AbilitiesConfig.POSITION_REQUIREMENT.ATTACKER && !battle.IsAttacker(isPlayerAbility)) return false;
        if (aD.PositionRequirement == AbilitiesConfig.POSITION_REQUIREMENT.DEFENDER && battle.IsAttacker(isPlayerAbility)) return false;
        // Index and opponent-clan conditions pass while either card of the round is missing.
        if (own != null && opp != null)
        {
            if (aD.IndexRequirement == AbilitiesConfig.INDEX_REQUIREMENT.SYMMETRY && own.PosInBattle != opp.PosInBattle) return false;
            if (aD.IndexRequirement == AbilitiesConfig.INDEX_REQUIREMENT.ASYMMETRY && own.PosInBattle == opp.PosInBattle) return false;
            if (!Empty(aD.OpponentClanRequirement) && !aD.OpponentClanRequirement.Contains(ClanOf(opp))) return false;
        }
        // Outcome conditions pass until the card's RoundPower is above 0.
        if (own != null && own.RoundPower > 0)
        {
            if (aD.CurrentRoundRequirement == AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.WIN && !own.RoundWon) return false;
            if (aD.CurrentRoundRequirement == AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.LOSE && own.RoundWon) return false;
            if (aD.CurrentRoundRequirement == AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.PERFECT && !IsPerfectPillz(battle, own.RoundWon, isPlayerAbility)) return false;
            // Sureshot needs a win with at least double the opposing attack; against attack 20,
            // own attack must reach 40.
            if (aD.CurrentRoundRequirement == AbilitiesConfig.CURRENT_ROUND_REQUIREMENT.SURESHOT && !(own.RoundWon && opp != null && own.RoundAttack >= 2 * opp.RoundAttack)) return false;
        }
        return true;
    }

    static bool Has(CardInBattle c, AbilitiesConfig.SPECIAL_ACTION action)
    {
        // Either the ability or the bonus may carry the action.
        return c != null && (c.Ability.AbilityData != null && c.Ability.AbilityData.SpecialAction == action
            || c.Bonus.AbilityData != null && c.Bonus.AbilityData.SpecialAction == action);
    }

    static bool HasOnCurrentCard(PlayerInBattle player, AbilitiesConfig.SPECIAL_ACTION action)
    {
        Battle battle = BattleMng.Instance != null ? BattleMng.Instance.CurrentBattle : null;
        // Reads the card of BattleMng's current battle, whatever battle the caller holds.
        return player != null && battle != null && Has(Battle.GetCardPlayedInRound(player, battle.LocalRound - 1), action);
    }

    public static bool HasTieBreak(PlayerInBattle player) { return HasOnCurrentCard(player, AbilitiesConfig.SPECIAL_ACTION.TIE_BREAK); }
    public static bool HasCancelMinMaxAbility(PlayerInBattle player) { return HasOnCurrentCard(player, AbilitiesConfig.SPECIAL_ACTION.CANCEL_MIN_MAX); }

    public static bool HasRandomAbilities(PlayerInBattle player)
    {
        // Looks at every card in the character list, not only the one played this round.
        return player != null && player.CharacterList.Exists(c => Has(c, AbilitiesConfig.SPECIAL_ACTION.RANDOM_ABILITIES));
    }

    /// <summary>
    /// [player ability, player bonus, opponent ability, opponent bonus] stopped by the other card,
    /// unless protected.
    /// </summary>
    public static List<bool> GetStoppedAbilities(Card playerCard, Card opponentCard)
    {
        // A card that is not a CardInBattle becomes null, and Has is false for null.
        CardInBattle p = playerCard as CardInBattle, o = opponentCard as CardInBattle;
        return new List<bool>() {
            Has(o, AbilitiesConfig.SPECIAL_ACTION.STOP_ABILITY) && !Has(p, AbilitiesConfig.SPECIAL_ACTION.PROTECT_ABILITY),
            Has(o, AbilitiesConfig.SPECIAL_ACTION.STOP_BONUS) && !Has(p, AbilitiesConfig.SPECIAL_ACTION.PROTECT_BONUS),
            Has(p, AbilitiesConfig.SPECIAL_ACTION.STOP_ABILITY) && !Has(o, AbilitiesConfig.SPECIAL_ACTION.PROTECT_ABILITY),
            Has(p, AbilitiesConfig.SPECIAL_ACTION.STOP_BONUS) && !Has(o, AbilitiesConfig.SPECIAL_ACTION.PROTECT_BONUS),
        };
    }

    /// <summary>
    /// A perfect win: one pillz less (one power less of attack) would not have won.
    /// </summary>
    public static bool IsPerfectPillz(Battle battle, bool won, bool isPlayer = true)
    {
        CardInBattle own = Current(battle, isPlayer), opp = Current(battle, !isPlayer);
        // Example: power 5 with 3 pillz gives attack 20. Against attack 16, 20 - 5 = 15 ≤ 16, so
        // the win is perfect. Against attack 14 it is not.
        return won && own != null && opp != null && own.PillzUsed > 0 && own.RoundAttack - own.RoundPower <= opp.RoundAttack;
    }

    /// <summary>
    /// The player's win that takes the opponent's last life.
    /// </summary>
    public static bool IsKillshot(Battle battle, bool won)
    {
        // Always tests the opponent's life, so it only reads the player's side.
        return won && battle != null && battle.Opponent != null && battle.Opponent.Life <= 0;
    }

    /// <summary>
    /// Attack and damage of the player's card for a bet: attack = power x (pillz + 1), plus the
    /// card's own power, damage and attack modifiers whose conditions hold.
    /// </summary>
    public static void PreviewOwnStats(Battle battle, CardInBattle card, int slotIndex, int freePillz, ref int elixir, ref int damage, ref int attack)
    {
        CardEvo evo = card != null ? card.GetEvo() : null;
        // Without an evo, the ref values are left as the caller passed them.
        if (evo == null) return;
        // The slot index is the pillz paid; free pillz are added on top.
        int pillz = slotIndex + freePillz;
        int power = evo.Power;
        int dmg = evo.Damages;
        int atkBonus = 0;
        foreach (Ability ability in new Ability[] { card.Ability, card.Bonus })
        {
            AbilityData aD = ability.AbilityData;
            // Effects on the opponent are skipped. The in-hand check gets pillz as the pillz
            // played, so the bet it tests is pillz + 1.
            if (aD == null || aD.SideAffected == AbilitiesConfig.SITE_AFFECTED.OPPONENT || !IsAbilityInHandRequirementsMet(battle, card.InfiltratedClanID, true, aD, false, pillz)) continue;
            // Any attribute action other than increase or decrease gives sign 0, so its value is
            // ignored.
            int sign = aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.DECREASE ? -1 : aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE ? 1 : 0;
            if (aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER || aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES) power += sign * aD.Value;
            if (aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES || aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES) dmg += sign * aD.Value;
            if (aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK) atkBonus += sign * aD.Value;
        }
        elixir = slotIndex;
        damage = System.Math.Max(0, dmg);
        // Power is floored at 0 before the multiplication. Example: power 4, slot 2 and 1 free
        // pillz give pillz 3, so 4 × 4 = 16; with +2 attack the result is 18, and elixir is 2.
        attack = System.Math.Max(0, System.Math.Max(0, power) * (pillz + 1) + atkBonus);
    }
}
