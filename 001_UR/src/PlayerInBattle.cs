using System;
using System.Collections.Generic;

/// <summary>
/// A fighter of a battle: the player with their life, pillz and cards in this battle.
/// </summary>
public class PlayerInBattle : Player
{
    private int life;
    private int pillz;
    private int baseLife;
    private int basePillz;
    private bool overdose;
    private List<CardInBattle> characters = new List<CardInBattle>();
    private List<AbilityAppliedData> postRoundAbilities = new List<AbilityAppliedData>();
    private List<TeamBattleAbilityData> teamBattleEffects;

    public int Life { get { return life; } }
    public int Pillz { get { return pillz; } }
    public int BaseLife { get { return baseLife; } }
    public int BasePillz { get { return basePillz; } }
    public List<CardInBattle> CharacterList { get { return characters; } }
    public List<AbilityAppliedData> PostRoundAbilitiesNew { get { return postRoundAbilities; } }
    public List<TeamBattleAbilityData> TeamBattleEffects { get { return teamBattleEffects; } }
    public bool IsPlayer { get { return PlayerMng.Instance != null && PlayerMng.Instance.Player != null && ID == PlayerMng.Instance.Player.ID; } }

    public PlayerInBattle(Data data) : base(data) { }

    protected override void SetSpecificData(string key, object value)
    {
        if (key.Equals("characters", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            // Same cards in the same order: refreshed in place so the scene's references stay valid.
            List<object> list = (List<object>)value;
            bool same = list.Count == characters.Count;
            for (int i = 0; same && i < list.Count; i++)
                same = new Data(list[i]).Get<int>("inBattleID") == characters[i].InBattleID;
            if (same) {
                for (int i = 0; i < list.Count; i++) characters[i].SetData(new Data(list[i]));
            } else {
                characters = new List<CardInBattle>();
                foreach (object obj in list) characters.Add(new CardInBattle(new Data(obj)));
            }
        } else if (key.Equals("postRoundAbilities", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            postRoundAbilities = new List<AbilityAppliedData>();
            foreach (object obj in (List<object>)value) postRoundAbilities.Add(new AbilityAppliedData(new Data(obj)));
        } else if (key.Equals("teamBattleEffects", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
            teamBattleEffects = new List<TeamBattleAbilityData>();
            foreach (object obj in (List<object>)value) teamBattleEffects.Add(new TeamBattleAbilityData(new Data(obj)));
        }

        base.SetSpecificData(key, value);
    }

    public bool HasOverdose() { return overdose; }

    public CardInBattle GetCharacterByPos(int pos)
    {
        foreach (CardInBattle c in characters)
            if (c.PosInBattle == pos) return c;
        return null;
    }

    /// <summary>
    /// Cards of this clan in the fighter's hand; a mole counts for the clan it infiltrates.
    /// </summary>
    public int HowManyOfClan(Clan clan)
    {
        if (clan == null) return 0;
        int n = 0;
        foreach (CardInBattle c in characters)
            if ((c.InfiltratedClanID > 0 ? c.InfiltratedClanID : c.ClanID) == clan.ID) n++;
        return n;
    }

    /// <summary>
    /// A clan bonus works once two cards of the clan are in the hand.
    /// </summary>
    public bool IsBonusEnabled(Clan clan)
    {
        return HowManyOfClan(clan) >= 2;
    }
}
