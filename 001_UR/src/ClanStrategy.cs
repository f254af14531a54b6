/*
 * Holds a clan's play advice: a difficulty label, three lists of clan ids and a description per
 * locale. The lists cover clans it is good against, bad against and best paired with. The
 * reflection fill sets the difficulty, while SetSpecificData maps the server keys goodVS, badVS,
 * bestWith and text onto the lists and the localized dictionary. Clan builds one from its strategy
 * payload.
 */
using System;
using System.Collections.Generic;

public class ClanStrategy : ServerObject {
    protected string difficulty;
    public string Difficulty { get { return this.difficulty; } }

    protected List<int> goodAgainst;
    public List<int> GoodAgainst { get { return this.goodAgainst; } }

    protected List<int> badAgainst;
    public List<int> BadAgainst { get { return this.badAgainst; } }

    protected List<int> bestPlayedWith;
    public List<int> BestPlayedWith { get { return this.bestPlayedWith; } }

    protected Dictionary<string, string> strategyDescription;

    /// <summary>
    /// Returns "" when no text was received, else the current locale's text, else the "en" entry.
    /// </summary>
    public string StrategyDescription { 
        get {
            if(this.strategyDescription == null) {
                return "";
            }

            if(this.strategyDescription.ContainsKey(TranslationMng.Instance.GetCurrentLocale())) {
                return this.strategyDescription[TranslationMng.Instance.GetCurrentLocale()];
            }
            else {
                return this.strategyDescription["en"];
            }
        } 
    }


    public ClanStrategy(Data data) {
        this.SetData(data);
    }

    protected override void SetSpecificData(string key, object value) {
        // Each element goes through Convert.ToInt32, so numbers decoded as long or double still
        // become ints. The list is rebuilt each time its key arrives.
        if(key.Equals("goodVS", StringComparison.OrdinalIgnoreCase)) {
            this.goodAgainst = new List<int>();
            foreach(object v in value as List<object>) {
                this.goodAgainst.Add(Convert.ToInt32(v));
            }
        }
        else if(key.Equals("badVS", StringComparison.OrdinalIgnoreCase)) {
            this.badAgainst = new List<int>();
            foreach(object v in value as List<object>) {
                this.badAgainst.Add(Convert.ToInt32(v));
            }
        }
        else if(key.Equals("bestWith", StringComparison.OrdinalIgnoreCase)) {
            this.bestPlayedWith = new List<int>();
            foreach(object v in value as List<object>) {
                this.bestPlayedWith.Add(Convert.ToInt32(v));
            }
        }
        else if(key.Equals("text", StringComparison.OrdinalIgnoreCase)) {
            // A text value that is not a dictionary is ignored and leaves any earlier description
            // in place.
            if(value is Dictionary<string, object>) {
                this.strategyDescription = new Dictionary<string, string>();
                foreach(KeyValuePair<string, object> kvp in value as Dictionary<string, object>) {
                    this.strategyDescription.Add(kvp.Key, kvp.Value.ToString());
                }
            }
        }

        base.SetSpecificData(key, value);
            
    }
}
