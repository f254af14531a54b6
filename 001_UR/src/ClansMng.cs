/*
 * Holds the clan list built from ClansDB and resolves clans by ID or codename. LoadClans adds an
 * "All clans" entry with ID 0, merges in the database entries, sorts them, then calls cb. The
 * sprite getters build Resources paths from each clan's codename.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

public class ClansMng : MonoBehaviour {

    public static ClansMng Instance;


    public ClansMng()
    {
        // Each constructed instance overwrites the static Instance, so the latest one wins.
        Instance = this;
    }

    private List<Clan> clans = new List<Clan>();
    public List<Clan> Clans
    {
        get
        {
            return clans;
        }
    }

    public void LoadClans(Action cb)
    {
        ClansDB.Instance.GetAllClansData(delegate (List<Data> dataList) {
            // The ID 0 entry is added before the database entries, so a database clan with ID 0
            // would be merged into it through SetData rather than added.
            clans.Add(new Clan(0, T._("All clans")));
            foreach (Data clan in dataList)
            {
                Clan c = new Clan(clan);
                Clan alreadyCreatedClan = GetClan(c.ID);
                // A clan already in the list is updated in place, so references held elsewhere
                // stay current; otherwise the new Clan is appended.
                if (alreadyCreatedClan != null) alreadyCreatedClan.SetData(clan);
                else clans.Add(c);
            }

            // false sorts before true, so ID 0 comes first and the rest follow by name.
            clans = clans.OrderBy(c => c.ID != 0).ThenBy(c => c.Name).ToList();

            if (cb != null) cb();
        });
    }

    public Clan GetClan(int id)
    {
        // ID -999 returns a new empty-named clan on every call, not a list entry.
        if (id == -999) return new Clan(-999, "");
        foreach (Clan clan in clans)
            if (clan.ID == id)
                return clan;
        return null;
    }

    public Clan GetClan(string codename)
    {
        foreach (Clan clan in clans)
            if (clan.GetCodename().Equals(codename))
                return clan;
        return null;
    }

    public Sprite GetClanSpriteLow(Clan clan, bool fromTeamBattle = false)
    {
        // With fromTeamBattle set, ID 0 maps to the "none" folder. Resources.Load returns null
        // when no sprite exists at the path.
        return Resources.Load<Sprite>("Clans/" + (fromTeamBattle && clan.ID == 0 ? "none" : clan.GetCodename()) + "/logolow");
    }

    public Sprite GetClanSprite(Clan clan, bool fromTeamBattle = false)
    {
        return Resources.Load<Sprite>("Clans/" + (fromTeamBattle && clan.ID == 0 ? "none" : clan.GetCodename()) + "/logo");
    }

    public Sprite GetClanFullSprite(Clan clan,  bool fromTeamBattle = false)
    {
        return Resources.Load<Sprite>("Clans/" + (fromTeamBattle && clan.ID == 0 ? "none" : clan.GetCodename()) + "/logofull");
    }
    public Sprite GetClanFullSpriteLow(Clan clan,  bool fromTeamBattle = false)
    {
        return Resources.Load<Sprite>("Clans/" + (fromTeamBattle && clan.ID == 0 ? "none" : clan.GetCodename()) + "/logofulllow");
    }

    public Sprite GetClanQGSprite(Clan clan)
    {
        return Resources.Load<Sprite>("Clans/" + clan.GetCodename() + "/qg");
    }

    public Sprite GetClanFactionSprite(Clan clan)
    {
        return Resources.Load<Sprite>("Factions/" + RiftConfig.GetFactionName((RiftConfig.FACTION)clan.FactionID) + "/Background");
    }

    public Sprite GetClanBackground(Clan clan)
    {
        // The generic background is used both for a null clan and for a clan with no bg sprite.
        if (clan == null)
            return Resources.Load<Sprite>("Clans/generic");
        Sprite r = Resources.Load<Sprite>("Clans/" + clan.GetCodename() + "/bg");
        if (r == null)
            r = Resources.Load<Sprite>("Clans/generic");
        return r;
    }
}
