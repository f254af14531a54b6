/*
 * Holds the rift's enums and turns their values into display text, colours and icons. Server
 * values reach the enums through Parse, which takes a number or a case-insensitive name; the
 * Get... helpers then switch on the result. The leader-skill description is built from the bonus
 * helpers: symbol, number, separator, affect text and, when set, positions text. Colours come from
 * fixed tables indexed by enum number, so the order of the enum members decides which colour each
 * value gets.
 */
using System;
using UnityEngine;

/// <summary>
/// The rift's constants (steps, stages, weathers, factions, perks, path rarities) and their
/// texts, colours and icons.
/// </summary>
public class RiftConfig
{
    /// <summary>
    /// The members prefixed with R_ and Settle sit after COMPLETED, so numeric values received from
    /// the server keep their meaning only while this order stays as it is.
    /// </summary>
    public enum STEP { NONE, NEW, INIT, PICK_CARD_START, PICK_CARD, CHOOSE_ONLY_ONE_OCULUS, PICK_PERK, PLACE_CARD_AND_FIGHT, FIGHT, COMBAT, END_STAGE,
        CHOOSE_POWER_INCREASE, CHOOSE_REST_SHIELD_TRAINING, CHOOSE_SHIELD_SPLIT, STAGE_TOTEMS_PANEL_OPENED, GAME_OVER, END, COMPLETED,
        R_PICK_CARD, R_PERK_USE, R_PRE_FIGHT, R_POST_FIGHT, R_SHARDS_USE, Settle }
    public enum STAGE { FIGHT, LEADER, MIRROR, BANGERS, FIRECAMP, BIVOUAC, MARKET, SHIELD_FACTORY, VARIABLE, RiftSetup, RiftDeck, RiftBuy, RiftsupplyGathering, RiftUnknownStage }
    public enum STAGE_VARIABLE { NONE, POWER_BONUS, POWER_MALUS, DOWNGRADE, COLUMN_BONUS, ROW_BONUS, OPPONENT_BONUS, TURN_WON_BONUS, ONE_POINT_ALWAYS, DISABLE_SWAP, DISABLE_PLAY_ON, FORCE_DEFENSE_MODE }
    public enum ENVIRONMENT { NONE, DEEPROOT, FREAKS, GHOSTFROST, JURASSIC, SUPERSPACE, THORN, TWISTER, WINGS, YETI }
    /// <summary>The names after DARKNESS are the rift HUD's names for the same weathers.</summary>
    public enum WEATHER { UNKNOWN, HIDDEN, WIND, FOG, BLIZZARD, RAIN, STORM, SANDSTORM, MAGNETIC_STORM, ASH_CLOUDS, AURORA_BOREALIS, RADIOACTIVITY, ACID_HAIL, DARKNESS,
        /// <summary>
        /// Each alias has the same number as the name it equals, so a server string such as "FOGGY"
        /// or "GAIA" parses to FOG or AURORA_BOREALIS and reaches that member's switch cases.
        /// </summary>
        Wind = WIND, WINDY_SKIES = WIND, FOGGY = FOG, RAINY_WEATHER = RAIN, ASHES = ASH_CLOUDS, GAIA = AURORA_BOREALIS, RADIOACTIVE = RADIOACTIVITY }
    public enum FACTION { None, URBAN, COWBOY, ACTIVIST, GUARDIAN, SENTINEL, TECHNOPHILE, LEADER, IronDay, JusticeAlliance, Transmission, Uralian, Wyrmkin, TheDivine, Wailorcs, TheOutlaws }
    /// <summary>
    /// The order is relied on: the five plain rarities, 0 to 4, index pathColors, and every value
    /// from PATH_PRISMATIC_UNCOMMON (5) upward counts as prismatic in GetPathRarityName.
    /// </summary>
    public enum PATH_RARITIES { COMMON, RARE, EPIC, LEGENDARY, WONDER, PATH_PRISMATIC_UNCOMMON, PATH_PRISMATIC_RARE, PATH_PRISMATIC_EPIC, PATH_PRISMATIC_LEGENDARY }
    public enum PERK_TYPE { UNKNOWN, RD_HP_HEAL_PLAYER, RD_HP_UP_PLAYER, RD_HP_REMOVE_OPPONENT, RD_SHIELD_ADD_PLAYER, LD_ENERGY_UP_PLAYER, LD_ENERGY_UP_OPPONENT,
        LD_STAR_EVOLUTION_UP_PLAYER, LD_STAR_EVOLUTION_UP_OPPONENT, LD_STAR_REWARD_UP, LEGENDARY_BOSS_ARCADE_PORTAL, LEGENDARY_SECRET_WAY }
    /// <summary>The perk ids with a meaning of their own (the master perk of the opponent).</summary>
    public enum PERK { MASTER = 99 }
    /// <summary>
    /// RiftBonus reads its affects and positions into these two enums through Parse, with NONE as
    /// the fallback when nothing matches.
    /// </summary>
    public enum BONUS_AFFECTS { NONE, POWER, LEVEL, LIFE, SHIELD, PLAYER_ARCADE_FIGHT }
    public enum BONUS_AFFECTS_POSITIONS { NONE, SAME_ROW, SAME_COLUMN, ADJACENT, ALL }
    public enum TUTORIAL_ACTION { DRAW_LEADER, DRAW_CARD, SWITCH_CARDS, PICK_PERK, FIGHT, CHOSE_MAP_STAGE, TUTORIAL_STEP_COMPLETED }

    const int EXPLORATION_TAB_SKILL_ID = 2;
    const int LEADER_POWER_SKILL_ID = 3;

    /// <summary>
    /// A null value gives the fallback. An int or long is cast to the enum's number even when no
    /// member has that number, and a long outside the int range makes Convert.ToInt32 throw.
    /// Anything else is turned into a string and matched without regard to case, so "power" gives
    /// POWER and a numeric string such as "2" also parses; when nothing matches, the result is the
    /// fallback.
    /// </summary>
    public static T Parse<T>(object value, T fallback) where T : struct
    {
        T result;
        if (value == null) return fallback;
        if (value is long || value is int) return (T)Enum.ToObject(typeof(T), Convert.ToInt32(value));
        return Enum.TryParse(value.ToString(), true, out result) ? result : fallback;
    }

    public static int GetExplorationTabUnlockSkillID() { return EXPLORATION_TAB_SKILL_ID; }
    public static int GetLeaderPowerSkillID() { return LEADER_POWER_SKILL_ID; }

    /// <summary>
    /// Only None goes through translation. The named factions return fixed display names. For every
    /// other value the first letter of the member name is kept and the rest is lower-cased, so
    /// URBAN becomes "Urban" and Transmission stays "Transmission".
    /// </summary>
    public static string GetFactionName(FACTION faction)
    {
        switch (faction)
        {
            case FACTION.None: return T._("Unfactioned");
            case FACTION.IronDay: return "Iron Day";
            case FACTION.JusticeAlliance: return "Justice Alliance";
            case FACTION.Uralian: return "Uralian Pharmaceuticals";
            case FACTION.Wyrmkin: return "Wyrmkin Dynasty";
            case FACTION.TheDivine: return "The Divine";
            case FACTION.TheOutlaws: return "The Outlaws";
            default: return faction.ToString().Substring(0, 1) + faction.ToString().Substring(1).ToLowerInvariant();
        }
    }

    static readonly Color[] factionColors = {
        new Color(0.6f, 0.6f, 0.6f), new Color(0.95f, 0.55f, 0.15f), new Color(0.8f, 0.6f, 0.35f), new Color(0.9f, 0.25f, 0.3f),
        new Color(0.25f, 0.55f, 0.95f), new Color(0.55f, 0.35f, 0.9f), new Color(0.2f, 0.85f, 0.75f), new Color(1f, 0.82f, 0.2f),
    };
    /// <summary>
    /// There are eight colours but sixteen factions, so the index wraps around. For example,
    /// IronDay is 8, and 8 % 8 = 0 gives it the same grey as None.
    /// </summary>
    public static Color GetFactionColor(FACTION faction) { return factionColors[(int)faction % factionColors.Length]; }

    public static string GetPathRarityName(PATH_RARITIES rarity, bool prismatic = false)
    {
        string name;
        switch (rarity)
        {
            case PATH_RARITIES.RARE: case PATH_RARITIES.PATH_PRISMATIC_RARE: name = T._("Rare"); break;
            case PATH_RARITIES.EPIC: case PATH_RARITIES.PATH_PRISMATIC_EPIC: name = T._("Epic"); break;
            case PATH_RARITIES.LEGENDARY: case PATH_RARITIES.PATH_PRISMATIC_LEGENDARY: name = T._("Legendary"); break;
            case PATH_RARITIES.WONDER: name = T._("Wonder"); break;
            case PATH_RARITIES.PATH_PRISMATIC_UNCOMMON: name = T._("Uncommon"); break;
            default: name = T._("Common"); break;
        }
        // A plain rarity becomes prismatic in the text when the flag is set: EPIC with prismatic
        // true gives "Prismatic Epic". A PATH_PRISMATIC_ value gives the prefix on its own, so
        // PATH_PRISMATIC_RARE gives "Prismatic Rare".
        return prismatic || rarity >= PATH_RARITIES.PATH_PRISMATIC_UNCOMMON ? T._("Prismatic") + " " + name : name;
    }

    static readonly Color[] pathColors = { new Color(0.75f, 0.75f, 0.75f), new Color(0.3f, 0.6f, 1f), new Color(0.7f, 0.35f, 1f), new Color(1f, 0.75f, 0.2f), new Color(1f, 0.35f, 0.55f) };
    /// <summary>
    /// The colour of the road between two stations: the rarer of the two.
    /// </summary>
    public static Color GetPathColor(PATH_RARITIES rarity, PATH_RARITIES other)
    {
        // The road takes the higher number of its two ends. RARE (1) and EPIC (2) give index 2.
        // Any prismatic value, 5 or above, is past the five-entry table and gives white.
        int r = Math.Max((int)rarity, (int)other);
        return r >= pathColors.Length ? Color.white : pathColors[r];
    }

    /// <summary>
    /// The arcade-fight bonus is shown as a multiplier ("x2"), and every other affect as an
    /// addition ("+2").
    /// </summary>
    public static string GetBonusPlusMinusSymbol(BONUS_AFFECTS affects) { return affects == BONUS_AFFECTS.PLAYER_ARCADE_FIGHT ? "x" : "+"; }
    /// <summary>
    /// LEVEL is the only affect with no space between the number and its text.
    /// </summary>
    public static string GetBonusSeparator(BONUS_AFFECTS affects) { return affects == BONUS_AFFECTS.LEVEL ? "" : " "; }

    public static string GetBonusAffectDescription(BONUS_AFFECTS affects)
    {
        switch (affects)
        {
            case BONUS_AFFECTS.POWER: return T._TAG("power");
            case BONUS_AFFECTS.LEVEL: return T._TAG("star(s)");
            case BONUS_AFFECTS.LIFE: return T._TAG("life");
            case BONUS_AFFECTS.SHIELD: return T._TAG("shield");
            case BONUS_AFFECTS.PLAYER_ARCADE_FIGHT: return T._TAG("rewards in arcade fights");
            default: return "";
        }
    }

    public static string GetBonusAffectsPositionsDescription(BONUS_AFFECTS_POSITIONS positions)
    {
        switch (positions)
        {
            case BONUS_AFFECTS_POSITIONS.SAME_ROW: return T._TAG("to the cards of its row");
            case BONUS_AFFECTS_POSITIONS.SAME_COLUMN: return T._TAG("to the cards of its column");
            case BONUS_AFFECTS_POSITIONS.ADJACENT: return T._TAG("to the adjacent cards");
            case BONUS_AFFECTS_POSITIONS.ALL: return T._TAG("to all your cards");
            default: return "";
        }
    }

    public static string GetLeaderSkillDescription(RiftBonus bonus, bool prismatic)
    {
        if (bonus == null) return "";
        // The prismatic flag selects PrismaticIntensity over Intensity. Each description is passed
        // through T._ before it is joined. For example, POWER with intensity 3 and SAME_ROW is
        // built as "+3", then " ", then the power text, then " " and the row text.
        string s = GetBonusPlusMinusSymbol(bonus.Affects) + (prismatic ? bonus.PrismaticIntensity : bonus.Intensity) + GetBonusSeparator(bonus.Affects) + T._(GetBonusAffectDescription(bonus.Affects));
        return bonus.AffectsPositions == BONUS_AFFECTS_POSITIONS.NONE ? s : s + " " + T._(GetBonusAffectsPositionsDescription(bonus.AffectsPositions));
    }

    public static void GetLeaderSkillDescriptionInTranslatable(RiftBonus bonus, Translatable translatable, bool prismatic)
    {
        // A null translatable does nothing. A null bonus still starts the translatable, with an
        // empty string.
        if (translatable == null) return;
        translatable.X_Start(GetLeaderSkillDescription(bonus, prismatic));
    }

    /// <summary>
    /// An id that RiftSkill.Get cannot resolve gives an empty title, as a null skill does in the
    /// overloads below.
    /// </summary>
    public static string GetSkillTitle(int skillID) { RiftSkill s = RiftSkill.Get(skillID); return s != null ? s.Title : ""; }
    public static string GetSkillTitle(RiftSkill skill) { return skill != null ? skill.Title : ""; }
    public static string GetSkillDescription(RiftSkill skill) { return skill != null ? skill.Description : ""; }
    /// <summary>
    /// Loads the sprite named after the skill's id from Resources/Rift/Skills. Resources.Load
    /// returns null when there is no such sprite.
    /// </summary>
    public static Sprite GetSkillIcon(RiftSkill skill) { return skill != null ? Resources.Load<Sprite>("Rift/Skills/" + skill.ID) : null; }

    public static string GetStageDescription(STAGE stage, int value)
    {
        // VARIABLE and the setup, deck, buy, supply and unknown stages have no case of their own
        // and share the default text.
        switch (stage)
        {
            case STAGE.FIGHT: return T._TAG("Beat the opponent's hand");
            case STAGE.LEADER: return T._TAG("Fight a leader and his faction");
            case STAGE.MIRROR: return T._TAG("Fight your own hand");
            case STAGE.BANGERS: return T._TAG("Fight the Bangers for more shards");
            case STAGE.FIRECAMP: return T._TAG("Rest: heal, train or shield up");
            case STAGE.BIVOUAC: return T._TAG("Rest and raise your cards' power");
            case STAGE.MARKET: return T._TAG("Trade your shards for cards");
            case STAGE.SHIELD_FACTORY: return T._TAG("Build shields for the next fights");
            default: return T._TAG("A stage with its own rules");
        }
    }

    public static string GetStageVariableDescription(STAGE_VARIABLE variable, int intensity)
    {
        // The intensity is only written into the number-based texts: POWER_MALUS with 2 gives "-2"
        // followed by the power text. The rule-only variables ignore it, and NONE gives an empty
        // string.
        switch (variable)
        {
            case STAGE_VARIABLE.POWER_BONUS: return "+" + intensity + " " + T._TAG("power");
            case STAGE_VARIABLE.POWER_MALUS: return "-" + intensity + " " + T._TAG("power");
            case STAGE_VARIABLE.DOWNGRADE: return "-" + intensity + " " + T._TAG("star(s)");
            case STAGE_VARIABLE.COLUMN_BONUS: return "+" + intensity + " " + T._TAG("power to its column");
            case STAGE_VARIABLE.ROW_BONUS: return "+" + intensity + " " + T._TAG("power to its row");
            case STAGE_VARIABLE.OPPONENT_BONUS: return "+" + intensity + " " + T._TAG("power to the opponent");
            case STAGE_VARIABLE.TURN_WON_BONUS: return "+" + intensity + " " + T._TAG("power per round won");
            case STAGE_VARIABLE.ONE_POINT_ALWAYS: return T._TAG("Always scores one point");
            case STAGE_VARIABLE.DISABLE_SWAP: return T._TAG("Cannot be swapped");
            case STAGE_VARIABLE.DISABLE_PLAY_ON: return T._TAG("Nothing can be played here");
            case STAGE_VARIABLE.FORCE_DEFENSE_MODE: return T._TAG("Defends only");
            default: return "";
        }
    }

    /// <summary>
    /// The weather's alert, with {0}{1} around its title and {2} for its intensity.
    /// </summary>
    public static string GetWeatherBonusDescription(WEATHER weather, int intensity)
    {
        // UNKNOWN, HIDDEN and DARKNESS have no case of their own and get the unknown-weather text.
        // The aliases reach the case of the member they equal.
        switch (weather)
        {
            case WEATHER.WIND: return T._TAG("{0}WIND ALERT{1} {2}% Winrates");
            case WEATHER.FOG: return T._TAG("{0}FOG ALERT{1} Smaller cards pool on pick");
            case WEATHER.BLIZZARD: return T._TAG("{0}BLIZZARD ALERT{1} -{2} HP to everyone each fight");
            case WEATHER.RAIN: return T._TAG("{0}RAIN ALERT{1} Well, it's just rain");
            case WEATHER.STORM: return T._TAG("{0}THUNDERSTORM ALERT{1} +{2}% bonus damages inflicted");
            case WEATHER.SANDSTORM: return T._TAG("{0}SANDSTORM ALERT{1} You can't see your opponent");
            case WEATHER.MAGNETIC_STORM: return T._TAG("{0}MAGNETIC STORM ALERT{1} -{2} shield to everyone each fight");
            case WEATHER.ASH_CLOUDS: return T._TAG("{0}ASH CLOUDS ALERT{1} -{2} max health to everyone each fight");
            case WEATHER.AURORA_BOREALIS: return T._TAG("{0}AURORA BOREALIS ALERT{1} +{2} power perks to a random character each fight");
            case WEATHER.RADIOACTIVITY: return T._TAG("{0}RADIOACTIVITY ALERT{1} -{2} evolution perks to a random character each fight");
            default: return T._TAG("{0}ALERT{1} Unknown weather");
        }
    }
}
