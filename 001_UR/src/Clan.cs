/*
 * Describes a clan built from server data. The reflection fill sets id, faction, code name and
 * name. SetSpecificData turns the bonus, night bonus, localized description and strategy payloads
 * into Ability, dictionary and ClanStrategy objects. LoadClanData fetches the full record through
 * ClansDB once and remembers it with a flag, and the payload is kept in RawData because
 * KeepRawData is true. GetCurrentBonus picks the day or night ability through DaytimeMng.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Describes a clan.
/// </summary>
public class Clan : ServerObject {
    protected int id;

    protected int factionID;

    protected string codeName;

    protected string name;
    public int ID { 
        get { 
            return this.id; 
        } 
    }

    public int FactionID
    {
        get
        {
            return this.factionID;
        }
    }
    public string Name { 
        get { 
            // Id 0 gets the translated "All clans" label instead of the stored name.
            if(this.id == 0) {
                return T._("All clans");
            }

            return this.name; 
        } 
    }

    public int TotalCharacters { get {
        // Returns 0 until CardsDB and its collection exist, so the count can be read before cards
        // are loaded.
        if(CardsDB.Instance == null || CardsDB.Instance.CollectionCards == null) return 0;

        return CardsDB.Instance.GetTotalCardsOfClan(id);
    } }

    public int NbOwnedDistinct { get {
        if(CardsDB.Instance == null || CardsDB.Instance.CollectionCards == null) return 0;

        return CardsDB.Instance.GetTotalOwnedDistinctOfClan(id);
    } }

    protected Ability bonus;
    public Ability Bonus { get { return this.bonus; } }

    protected Ability nightBonus;
    public Ability NightBonus { get { return this.nightBonus; } }

    protected Dictionary<string, string> description;
    public string Biography { 
        get { 
            if(this.description == null) {
                return "";
            }

            // Uses the text for the current locale when present, otherwise the "en" entry.
            if(this.description.ContainsKey(TranslationMng.Instance.GetCurrentLocale())) {
                return this.description[TranslationMng.Instance.GetCurrentLocale()];
            }
            else {
                return this.description["en"];
            }

        } 
    }

    protected ClanStrategy strategy;
    public ClanStrategy Strategy { get { return this.strategy; } }

    /// <summary>
    /// Makes AddToRawData accumulate every payload passed to SetData, including the one applied by
    /// LoadClanData.
    /// </summary>
    protected override bool KeepRawData {
        get { return true; }
    }

    private bool isClanDataLoaded = false;

    public Clan(Data data) {
        this.SetData(data);
    }

    public Clan(int i, string n) {
        this.id = i;
        this.name = n;
    }

    /// <summary>
    /// Calls back at once when already loaded. Otherwise it fetches through ClansDB, applies the
    /// data, sets the flag and then calls back. The flag is set only in the reply, so two calls
    /// made before the first reply each start a fetch.
    /// </summary>
    public void LoadClanData(Action cb) {
        if(this.isClanDataLoaded) {
            if(cb != null) cb();

            return;
        }

        ClansDB.Instance.GetClanData(this.id, data => {
            this.SetData(data);
            this.isClanDataLoaded = true;

            if(cb != null) cb();

        });
    }

    protected override void SetSpecificData(string key, object value) {
        // The bonus arrives as a dictionary, which the reflection fill does not assign to an
        // Ability field, so the Ability is built here.
        if(key.Equals("bonus", StringComparison.OrdinalIgnoreCase)) {
            this.bonus = new Ability(new Data(value), true);
        }
        else if(key.Equals("nightBonus", StringComparison.OrdinalIgnoreCase)) {
            Data nightBonusData = new Data(value);
            // An empty night bonus object clears the field, and GetCurrentBonus then falls back to
            // the day bonus.
            if(nightBonusData.GetData().Count > 0) {
                this.nightBonus = new Ability(new Data(value), true);
            } else {
                this.nightBonus = null;
            }
		}
		else if(key.Equals("description", StringComparison.OrdinalIgnoreCase)) {
            // Each localized text is stored under its locale key with its value turned into a
            // string; non-dictionary values are ignored.
            if(value is Dictionary<string, object>) {
                this.description = new Dictionary<string, string>();
                foreach(KeyValuePair<string, object> kvp in value as Dictionary<string, object>) {
                    this.description.Add(kvp.Key, kvp.Value.ToString());
                }
            }
        }
		else if(key.Equals("strategy", StringComparison.OrdinalIgnoreCase)){
			this.strategy = new ClanStrategy(new Data(value));
		}

        // might be done by parent class as well
        base.SetSpecificData(key, value);
    }

    /// <summary>
    /// Ids -999 and 0 return fixed codes first. Otherwise the code name is used, then the
    /// lowercased name without spaces, so "Night Owls" gives "nightowls".
    /// </summary>
    public string GetCodename() {
        if(this.id == -999) return "unknown";
        if(this.id == 0) return "all";
        if(!string.IsNullOrEmpty(this.codeName)) return this.codeName;
        if(!string.IsNullOrEmpty(this.name)) {
            return this.name.ToLowerInvariant().Replace(" ", string.Empty);
        }

        return "unknown";
    }

    /// <summary>
    /// Night is judged at the current battle's creation time when a battle exists, so the choice
    /// holds for that whole battle; otherwise the present time is used.
    /// </summary>
    public Ability GetCurrentBonus() {
        // No night bonus
        if(this.nightBonus == null) return this.bonus;

        // Use the time of the current battle if any, else the current time
        bool isDay;
        if(BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null)
            isDay = DaytimeMng.Instance.IsDay(BattleMng.Instance.CurrentBattle.CreationTime);
        else
            isDay = DaytimeMng.Instance.IsDay();

        if(!isDay)
            return this.nightBonus;

        return this.bonus;
    }

}
