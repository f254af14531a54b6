/*
 * Keeps the game's card catalogue in memory and on disk, and attaches it to the player's
 * collection. Card data lives in cardsData, keyed by card id. It is filled from per-card JSON
 * files under persistentDataPath, from single-card or paged bulk server calls, and from the loader
 * coroutine. Downloaded batches go through SaveNewCardsToFiles, which writes the files, updates
 * collectionCards and updates cardsData. Timestamp.txt and Version.txt in the same folder decide,
 * against the bundled timestamp and game version, whether downloaded files are kept or cleared.
 * The remaining methods compute collection and clan statistics and fetch boosts and bank prices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class CardsDB : MonoBehaviour
{
    /// <summary>
    /// Set in the constructor; other classes reach the CardsDB through this, and the instance
    /// constructed last wins.
    /// </summary>
    public static CardsDB Instance;
    #region Collection
    /// <summary>
    /// Player's cards keyed by card id. It is null until assigned through CollectionCards; the
    /// loaders read its Count without a check, so it must be assigned before they run, while
    /// SaveNewCardsToFiles tolerates null.
    /// </summary>
    private Dictionary<int, Card> collectionCards;
    /// <summary>
    /// Card data cache keyed by card id, shared by every loader: file reads, server replies and
    /// bulk downloads all write here, and collection cards are handed the instance stored here.
    /// </summary>
    private Dictionary<int, CardData> cardsData = new Dictionary<int, CardData> ();
    /// <summary>
    /// One boost per character id: the first one of any type in the last LoadCardBoosts reply.
    /// </summary>
    private Dictionary<int, CardBoost> cardsBoosts = new Dictionary<int, CardBoost>();
    /// <summary>
    /// Only boosts whose BoostType is "bpoints", keeping the last one per character id in the last
    /// reply; HasBattlePointsBoost checks expiry against this.
    /// </summary>
    private Dictionary<int, CardBoost> battlePointsBoosts = new Dictionary<int, CardBoost>();
    #endregion

    #region encapsulation
    public Dictionary<int, Card> CollectionCards { get => collectionCards; set => collectionCards = value; }
    public Dictionary<int, CardData> CardsData { get => cardsData; }
    /// <summary>
    /// Returns the current dictionary; LoadCardBoosts replaces it with a new one, so a reference
    /// taken earlier keeps the old boosts.
    /// </summary>
    public Dictionary<int, CardBoost> CardsBoosts { get => cardsBoosts; }
    
    #endregion

    public CardsDB()
    {
        Instance = this;
        cardsData = new Dictionary<int, CardData>();
    }

    #region COLLECTION
    /// <summary>
    /// Starts the loader coroutine on this MonoBehaviour, so cb may run within this call or on a
    /// later frame, depending on whether the coroutine has to wait.
    /// </summary>
    public void GetCollectionCardsData(Action cb)
    {
        StartCoroutine(GetCollectionCardsDataSliced(cb));
    }

    public const int BootSliceMs = 100;

    /// <summary>
    /// Resolves data for every collection card in up to three stages: file reads through
    /// Offload.RunEach, then cardsData, then one bulk server download followed by a cache-only file
    /// read. toLoad counts unresolved cards, and checkDone fires cb at most once, when toLoad
    /// reaches zero. Example: 10 cards, 7 read from files and 1 already in cardsData leave toLoad
    /// at 2. The two LoadCardDataFromFile callbacks then take it to 0.
    /// </summary>
    System.Collections.IEnumerator GetCollectionCardsDataSliced(Action cb)
    {
        int toLoad = collectionCards.Count;
        // An empty collection completes immediately without touching the disk.
        if (toLoad <= 0) { if (cb != null) cb(); yield break; }

        var ids = new List<int>(collectionCards.Keys);
        // This is the same location the other loaders build with GetCardsFolder() + id + ".json",
        // because the folder name ends with a slash.
        string folder = Path.Combine(Application.persistentDataPath, GetCardsFolder());
        var loaded = new Dictionary<int, CardData>(ids.Count);
        // Each file is read and parsed into loaded. Id 0 is skipped and empty text leaves the id
        // out, so those cards fall to the later stages. The second delegate empties loaded, which
        // sends every card to the cardsData or missing branches.
        yield return Offload.RunEach(ids,
            id => {
                if (id == 0) return;
                string t = AcuteIO.GetTextFromFile(Path.Combine(folder, id + ".json"));
                if (!t.Equals(""))
                    loaded[id] = new CardData(Json.Deserialize(t) as Dictionary<string, object>);
            },
            _ => loaded.Clear());
        
        // completed stops cb from being called twice: checkDone runs from each per-card callback
        // and once more at the end.
        bool completed = false;
        Action checkDone = () =>
        {
            if (!completed && toLoad <= 0) { completed = true; if (cb != null) cb(); }
        };

        // Apply known data; collect IDs whose data isn't cached yet
        List<int> missing = new List<int>();
        foreach (int cardID in ids)
        {
            Card card = collectionCards[cardID];
            CardData cd;
            if (loaded.TryGetValue(cardID, out cd))
            {
                // Freshly parsed file data replaces any older cardsData entry before being
                // attached to the card.
                cardsData[cardID] = cd;
                card.SetCardData(cardsData[cardID]);
                toLoad--;
            }
            else if (cardsData.ContainsKey(cardID))
            {
                card.SetCardData(cardsData[cardID]);
                toLoad--;
            }
            else
            {
                missing.Add(cardID);
            }
        }

        // Some needed data wasn't cached: wait for the base data to load, then try
        // the cache again; only whatever is STILL missing is fetched from the server,
        // in ONE bulk call.
        if (missing.Count > 0)
        {
            // Waits one frame at a time until ClansDB reports its base data as loaded or 15
            // seconds of real time pass. Either way, it then checks cardsData again, since entries
            // can be added while waiting.
            float waitStart = Time.realtimeSinceStartup;
            while (!ClansDB.BaseDataLoaded && ((Time.realtimeSinceStartup - waitStart) < 15f))
                yield return null;

            List<int> stillMissing = new List<int>();
            foreach (int cardID in missing)
            {
                if (cardsData.ContainsKey(cardID))
                {
                    collectionCards[cardID].SetCardData(cardsData[cardID]);
                    toLoad--;
                }
                else
                {
                    stillMissing.Add(cardID);
                }
            }

            if (stillMissing.Count > 0)
            {
                bool bulkDone = false;
                // A single paged download of everything newer than the stored timestamp. Its
                // results are saved to files, cardsData and collection cards before bulkDone is
                // set, and the coroutine polls bulkDone each frame.
                GetLastCardsDataFromServer(() => { bulkDone = true; });
                while (!bulkDone)
                    yield return null;

                foreach (int cardID in stillMissing)
                {
                    Card card = collectionCards[cardID];
                    // ignoreServer=true: the bulk call already delivered anything the
                    // server has; if still missing here, fall back to the cache/default
                    // instead of another per-card request.
                    LoadCardDataFromFile(cardID, (CardData data) =>
                    {
                        // Checks cardsData rather than data, because a successful file read stores
                        // into cardsData. A card with no data anywhere is still counted as done
                        // and keeps what it had, so toLoad reaches zero.
                        if (cardsData.ContainsKey(card.ID))
                        {
                            card.SetCardData(cardsData[card.ID]);
                        }
                        toLoad--;
                        checkDone();
                    }, true);
                }
            }
        }
        
        // Fires cb when every card was resolved without a download. Otherwise the last synchronous
        // LoadCardDataFromFile callback has already fired it, and completed makes this call do
        // nothing.
        checkDone();
    }

    // Load collection cards data from cache only — never hits the server.
    public void GetCollectionCardsDataFromCache(Action cb)

    {
        // Counts down once per card whether or not cardsData has an entry, so cb fires
        // synchronously after the last card. Cards without cached data keep what they already had,
        // and an empty collection calls cb at once.
        int toLoad = collectionCards.Count;
        if (toLoad <= 0)
        {
            if (cb != null) cb();
            return;
        }
        foreach (KeyValuePair<int, Card> pair in collectionCards)
        {
            if (cardsData.ContainsKey(pair.Value.ID))
            {
                pair.Value.SetCardData(cardsData[pair.Value.ID]);
            }
            toLoad--;
            if(toLoad <= 0)
            {
                if (cb != null) cb();
            }
        }
    }

    /// <summary>
    /// Gets card data - checks file first, then cache, then server
    /// </summary>
    public void GetCardData(int id, Action<CardData> cb)
    {
        // Id 0 never reaches disk or server; the caller gets a CardData built with the bool
        // constructor.
        if(id == 0)
        {
            if (cb != null) cb(new CardData(true));
            return;
        }
        // A file on disk takes precedence over cardsData, and loading it also overwrites the
        // cardsData entry. The server is asked only when neither exists, and on an API error cb is
        // not called.
        if(DoesCardFileExists(id))
        {
            if (cb != null)
                cb(LoadCardDataFromFile(id));
        }
        else if(cardsData.ContainsKey(id))
        {
            if (cb != null) cb(cardsData[id]);
        }
        else
        {
            GetCardFromServerByID(id, cb);
        }
    }

    public bool DoesCardFileExists(int id)
    {
        // GetCardsFolder ends in a slash, so this yields persistentDataPath/Cards/<id>.json, or
        // Cards_Dev in dev builds.
        string path = Path.Combine(Application.persistentDataPath, GetCardsFolder() + $"{id}.json");
        return AcuteIO.DoesFileExists(path);
    }

    /// <summary>
    /// Synchronous read: parsed data is stored in cardsData and returned. An empty read returns a
    /// CardData built from a null dictionary and leaves cardsData unchanged.
    /// </summary>
    public CardData LoadCardDataFromFile(int id)
    {
        string path = Path.Combine(Application.persistentDataPath, GetCardsFolder() + $"{id}.json");
        string cardDataStr = AcuteIO.GetTextFromFile(path);
       
        if (!cardDataStr.Equals(""))
        {
            CardData cd = new CardData(Json.Deserialize(cardDataStr) as Dictionary<string, object>);

            if (cardsData.ContainsKey(id))
            {
                cardsData[id] = cd;
            }
            else
            {
                cardsData.Add(id, cd);
            }

            return cd;
        }
        return new CardData((Dictionary<string, object>)null);
    }
    // Callback-based version
    public void LoadCardDataFromFile(int id, Action<CardData> cb, bool ignoreServer = false)
    {
        // With ignoreServer false, a missing file triggers one bulk download and then a second
        // read with ignoreServer true, so the recursion stops after one level. If the file is
        // still absent, cb receives default(CardData) and cardsData is left as it was.
        string path = Path.Combine(Application.persistentDataPath, GetCardsFolder() + $"{id}.json");
        string cardDataStr = AcuteIO.GetTextFromFile(path);

        if (!cardDataStr.Equals(""))
        {
            CardData cd = new CardData(Json.Deserialize(cardDataStr) as Dictionary<string, object>);
            cardsData[id] = cd;
            if (cb != null) cb(cd);
        }
        else
        {
            if(ignoreServer)
            {
                if (cb != null) cb(default(CardData));
                return;
            }
            GetLastCardsDataFromServer(() => {
                LoadCardDataFromFile(id, cb, true);
            });
        }
    }

    /// <summary>
    /// Download new cards from server
    /// </summary>
    public void GetLastCardsDataFromServer(Action cb = null)
    {
        // Starts at page 0 with the timestamp from GetTimestampLastUpdate, which may itself clear
        // the downloaded folder first. Timestamp.txt is rewritten with the local
        // AcuteUtils.Timestamp only when at least one card came back, so an empty reply keeps the
        // previous value for the next request. cb is not called if paging gives up after its
        // retries.
        GetCardsFromServerAtPage(new List<CardData>(), GetTimestampLastUpdate(), 0, (cards) => {
            SaveNewCardsToFiles(cards);
            if (cards.Count > 0)
                AcuteIO.WriteTextToFile(Path.Combine(Application.persistentDataPath, GetCardsFolder() + "Timestamp.txt"), AcuteUtils.Timestamp.ToString());
            if (cb != null)
                cb();
        });
    }

    /// <summary>
    /// Save new cards to files and update collection
    /// </summary>
    private void SaveNewCardsToFiles(List<CardData> newCards)
    {
        // A clan refresh is requested at most once per batch, after the loop. It happens only when
        // ClansData is loaded and lacks a clan id used by one of the new cards.
        bool fetchClans = false;
        foreach (CardData cd in newCards)
        {
            if(ClansDB.Instance.ClansData != null)
            {
                if(!ClansDB.Instance.ClansData.ContainsKey(cd.ClanID))
                {
                    fetchClans = true;
                }
            }
            Card c = null;
            if (collectionCards != null)
                collectionCards.TryGetValue(cd.ID, out c);
            // A collection card with this id gets the new data. An id missing from the collection
            // is added as a new Card, so downloads can grow the collection.
            if (c != null && c.ID == cd.ID)
            {
                c.SetCardData(cd);
            }
            else if (collectionCards != null)
            {
                // Cards that aren't in the collection yet are added as new Card objects, once the
                // collection has been assigned.
                collectionCards.Add(cd.ID, new Card(cd));
            }

            if (cardsData.ContainsKey(cd.ID))
            {
                cardsData[cd.ID] = cd;
            }
            else
            {
                cardsData.Add(cd.ID, cd);
            }

            // cd.DataRaw is serialized as the per-card file that the loaders later parse back
            // through the CardData constructor.
            string path = Path.Combine(Application.persistentDataPath, GetCardsFolder() + $"{cd.ID}.json");
            AcuteIO.WriteTextToFile(path, Json.Serialize(cd.DataRaw));
        }
        if(fetchClans)
        {
            ClansDB.Instance.GetLastClansDataFromServer(null);
        }
    }

    /// <summary>
    /// API call to get single card
    /// </summary>
    private void GetCardFromServerByID(int id, Action<CardData> cb)
    {
        // On an API error the first message is shown in a popup and cb is never called. On
        // success, a reply without "character" stores default(CardData) in cardsData, so later
        // GetCardData calls return that from memory instead of asking again. The success path also
        // resets pageDownloadRetries, the counter shared with paged downloads.
        string method = "characters.getOne";
        var parameters = new Dictionary<string, object>
        {
            { "id", id }
        };
        
        API.DoSingleApiCall(new APICall(method, parameters, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                var errorMsg = errors.GetErrors()[0];
                Popups.Instance.Show(T._("Error"), errorMsg.Message);
                return;
            }

            pageDownloadRetries = 0;
            var cardData = default(CardData);
            if (data.Exist("character"))
            {
                cardData = new CardData(data.Get("character") as Dictionary<string, object>);
            }

            cardsData[id] = cardData;
            if (cb != null) cb(cardData);
        }));
    }

    /// <summary>
    /// API call to get all cards at specific page
    /// </summary>
    private int pageDownloadRetries = 0;
    /// <summary>
    /// Adds every page to the same newCards list and calls cb once with the whole list after the
    /// last page. A failed call is repeated for the same page up to two times. pageDownloadRetries
    /// resets on each success, so the limit applies to a run of consecutive failures. Example:
    /// failures on page 1 take the counter 0→1→2; a third failure shows the popup, and cb is never
    /// called.
    /// </summary>
    private void GetCardsFromServerAtPage(List<CardData> newCards, long timestampLastUpdate, int page, Action<List<CardData>> cb)
    {
        string method = "characters.get";
        var parameters = new Dictionary<string, object>
        {
            { "page", page },
            { "timestampLastUpdate", timestampLastUpdate }
        };
        
        API.DoSingleApiCall(new APICall(method, parameters, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                if (pageDownloadRetries < 2)
                {
                    pageDownloadRetries++;
                    GetCardsFromServerAtPage(newCards, timestampLastUpdate, page, cb);
                }
                else
                {
                    Popups.Instance.Show(T._("Error"), T._("An error occured while downloading characters data, please check your connection and restart the application"));
                }
                return;
            }

            pageDownloadRetries = 0;
            if (data.Exist("characters"))
            {
                List<object> charactersObjects = data.Get("characters") as List<object>;
                foreach (object obj in charactersObjects)
                {
                    CardData newCard = new CardData(obj as Dictionary<string, object>);
                    newCards.Add(newCard);
                }
            }
            // A missing or false hasNextPage ends paging.
            if (data.Exist("hasNextPage") && data.Get<bool>("hasNextPage"))
            {
                GetCardsFromServerAtPage(newCards, timestampLastUpdate, page+1, cb);
                return;
            }
            if (cb != null) cb(newCards);
        }));
    }

    /// <summary>
    /// Get last update timestamp for cards
    /// </summary>
    public long GetTimestampLastUpdate()
    {
        // Runs first so that a game-version change wipes downloaded files before the timestamp is
        // read.
        CheckVersion();
        
        // The bundled timestamp comes from Resources; a missing asset or unparsable text yields 0.
        TextAsset ta = Resources.Load<TextAsset>(GetCardsFolder() + "Data/Timestamp");
        string timestamp_default = ta != null ? ta.text : "0";
        long timestampDefault = 0;
        long.TryParse(timestamp_default, out timestampDefault);

        string timestamp = AcuteIO.GetTextFromFile(Path.Combine(Application.persistentDataPath, GetCardsFolder() + "Timestamp.txt"));
        if (!timestamp.Equals(""))
        {
            long timestampLocal = 0;
            long.TryParse(timestamp, out timestampLocal);

            // The downloaded value is used only when strictly newer than the bundled one. Example:
            // with bundled 500 and local 400, the downloaded folder is cleared, Version.txt is
            // written and 500 is returned. With local 600, 600 is returned and the files are kept.
            if (timestampLocal > timestampDefault)
            {
                return timestampLocal;
            }
            else
            {
                // bundled data is newer/equal — drop stale downloaded cache so next loads are bundled
                AcuteIO.ClearDirectory(Path.Combine(Application.persistentDataPath, GetCardsFolder()));
                // Version.txt is written after the clear so CheckVersion finds the current version
                // on the next call.
                AcuteIO.WriteTextToFile(Path.Combine(Application.persistentDataPath, GetCardsFolder() + "Version.txt"), GameConfig.GAME_VERSION);
                return timestampDefault;
            }
        }
        else
        {
            // no downloaded cache yet — bundled data will be used; make sure version record is current
            AcuteIO.ClearDirectory(Path.Combine(Application.persistentDataPath, GetCardsFolder()));
            AcuteIO.WriteTextToFile(Path.Combine(Application.persistentDataPath, GetCardsFolder() + "Version.txt"), GameConfig.GAME_VERSION);
            return timestampDefault;
        }
    }

    /// <summary>
    /// Check game version and reset cache if outdated
    /// </summary>
    private void CheckVersion()
    {
        // Any mismatch with GAME_VERSION clears the downloaded folder and then records the current
        // version.
        string version = AcuteIO.GetTextFromFile(Path.Combine(Application.persistentDataPath, GetCardsFolder() + "Version.txt"));
        if(!version.Equals(GameConfig.GAME_VERSION))
        {
            AcuteIO.ClearDirectory(Path.Combine(Application.persistentDataPath, GetCardsFolder()));
            AcuteIO.WriteTextToFile(Path.Combine(Application.persistentDataPath, GetCardsFolder() + "Version.txt"), GameConfig.GAME_VERSION);
        }
    }

    /// <summary>
    /// Get cards folder name (handles dev builds)
    /// </summary>
    private string GetCardsFolder()
    {
        // Relative folder with a trailing slash, used both under persistentDataPath and as a
        // Resources prefix; dev builds keep a separate cache.
        if(ServerConfig.IsDevBuild())
            return "Cards_Dev/";
        return "Cards/";
    }

    /// <summary>
    /// Total unique cards owned in collection
    /// </summary>
    public int GetTotalOwnedDistinct()
    {
        // Counts distinct cards with at least one owned copy, not the number of copies.
        return CollectionCards.Where(c => c.Value.CollectionData.TotalOwned > 0).Count();
    }

    /// <summary>
    /// Total cards available in collection
    /// </summary>
    public int GetTotalCards()
    {
        return CollectionCards.Count();
    }

    /// <summary>
    /// Total $ value of owned collection cards (price × quantity, all states).
    /// </summary>
    public long GetTotalCollectionValue()
    {
        long total = 0;
        foreach (KeyValuePair<int, Card> kvp in CollectionCards)
        {
            foreach (string state in RarityConfig.STATES)
            {
                // Adds price × owned count for every state in RarityConfig.STATES, so a card owned
                // in two states contributes both products.
                total += kvp.Value.MarketData.GetPriceForState(state) * kvp.Value.CollectionData.GetOwnedForState(state);
            }
        }
        return total;
    }

    /// <summary>
    /// Get owned unique cards of specific clan
    /// </summary>
    public int GetTotalOwnedDistinctOfClan(int clanID)
    {
        return CollectionCards.Where(c => c.Value.ClanID == clanID).Where(c => c.Value.CollectionData.TotalOwned > 0).Count();
    }

    /// <summary>
    /// Get total cards of specific clan
    /// </summary>
    public int GetTotalCardsOfClan(int clanID)
    {
        return CollectionCards.Where(c => c.Value.ClanID == clanID).Count();
    }

    /// <summary>
    /// Get comprehensive stats for all cards of a specific clan
    /// Filters cards by clan ID first, then computes all statistics
    /// </summary>
    public Dictionary<string, string> GetAllClanCardsStats(int clanID)
    {
        // Builds display strings for one clan in a single pass over its cards. Ratio keys hold
        // "owned/total", and each matching Percent key holds a fraction formatted with the
        // invariant culture. The exception is totalOwnedPercent, a floored whole percent with a %
        // sign. Example: 3 of 8 cards owned gives "37%".
        Dictionary<string, string> clanCardsStats = new Dictionary<string, string>();

        // Filter cards by clan ID first
        Dictionary<int, Card> clanCards = CollectionCards.Where(c => c.Value.ClanID == clanID).ToDictionary(c => c.Key, c => c.Value);

        // Initialize counters
        int totalOwnedDistinct = 0;
        // Counts every non-collector card of the clan, owned or not; it is the denominator of the
        // prismatic ratio.
        int totalOwned = 0;
        int totalOwnedNormal = 0;
        int totalPrismaticOwned = 0;
        int totalCommon = 0;
        int totalCommonOwned = 0;
        int totalUncommon = 0;
        int totalUncommonOwned = 0;
        int totalRare = 0;
        int totalRareOwned = 0;
        int totalLegendary = 0;
        int totalLegendaryOwned = 0;
        int totalCollector = 0;
        int totalCollectorOwned = 0;
        int totalGoldenOwned = 0;
        int totalSapphireOwned = 0;
        int totalFrostOwned = 0;
        int totalWonderOwned = 0;

        // Single pass iteration through clan cards
        foreach (KeyValuePair<int, Card> kvp in clanCards)
        {
            if (kvp.Value.CollectionData.TotalOwned > 0)
            {
                totalOwnedDistinct++;
            }

            if (kvp.Value.CollectionData.GetOwnedForState("") > 0)
            {
                totalOwnedNormal++;
            }

            // For collector cards, ownership in state "p" counts as golden; for all other cards it
            // counts as prismatic. The three states checked next are counted only for collector
            // cards.
            if (kvp.Value.CollectionData.GetOwnedForState("p") > 0)
            {
                if(kvp.Value.Rarity == RarityConfig.RARITIES.COLLECTOR)
                    totalGoldenOwned++;
                else
                    totalPrismaticOwned++;
            }

            if(kvp.Value.CollectionData.GetOwnedForState("m1") > 0 && kvp.Value.Rarity == RarityConfig.RARITIES.COLLECTOR){
                totalSapphireOwned++;
            }
            if(kvp.Value.CollectionData.GetOwnedForState("m2") > 0 && kvp.Value.Rarity == RarityConfig.RARITIES.COLLECTOR){
                totalFrostOwned++;
            }
            if(kvp.Value.CollectionData.GetOwnedForState("m3") > 0 && kvp.Value.Rarity == RarityConfig.RARITIES.COLLECTOR){
                totalWonderOwned++;
            }

            // Count by rarity
            switch (kvp.Value.Rarity)
            {
                case RarityConfig.RARITIES.COMMON:
                    totalCommon++;
                    totalOwned++;
                    if (kvp.Value.CollectionData.TotalOwned > 0)
                        totalCommonOwned++;
                    break;

                case RarityConfig.RARITIES.UNCOMMON:
                    totalUncommon++;
                    totalOwned++;
                    if (kvp.Value.CollectionData.TotalOwned > 0)
                        totalUncommonOwned++;
                    break;

                case RarityConfig.RARITIES.RARE:
                    totalRare++;
                    totalOwned++;
                    if (kvp.Value.CollectionData.TotalOwned > 0)
                        totalRareOwned++;
                    break;

                case RarityConfig.RARITIES.LEGENDARY:
                    totalLegendary++;
                    totalOwned++;
                    if (kvp.Value.CollectionData.TotalOwned > 0)
                        totalLegendaryOwned++;
                    break;

                // Collector cards are left out of totalOwned, so they never enter the prismatic
                // denominator.
                case RarityConfig.RARITIES.COLLECTOR:
                    totalCollector++;
                    if (kvp.Value.CollectionData.TotalOwned > 0)
                        totalCollectorOwned++;
                    break;
            }
        }

        // Calculate percentages
        int totalOwnedPercentage = Mathf.FloorToInt(((float)totalOwnedDistinct / clanCards.Count()) * 100);

        // Populate stats dictionary
        clanCardsStats.Add("totalOwnedNormal", totalOwnedNormal.ToString() + "/" + clanCards.Count().ToString());
        // Float division: for a clan with no cards, the fractions become NaN rather than throwing.
        clanCardsStats.Add("totalOwnedNormalPercent", ((float)totalOwnedNormal / clanCards.Count()).ToString(CultureInfo.InvariantCulture));
        clanCardsStats.Add("totalOwnedPrismatic", totalPrismaticOwned.ToString() + "/" + totalOwned.ToString());
        clanCardsStats.Add("totalOwnedPrismaticPercent", ((float)totalPrismaticOwned / totalOwned).ToString(CultureInfo.InvariantCulture));
        clanCardsStats.Add("totalOwnedPercent", totalOwnedPercentage.ToString() + "%");

        // Detailed grade stats (only add if totals are greater than 0)
        if (totalCommon > 0)
        {
            // Rarity keys appear only for rarities present in the clan, so callers must check for
            // them before reading.
            clanCardsStats.Add("totalCommonOwned", totalCommonOwned.ToString() + "/" + totalCommon.ToString());
            clanCardsStats.Add("totalCommonOwnedPercent", ((float)totalCommonOwned / totalCommon).ToString(CultureInfo.InvariantCulture));
        }

        if (totalUncommon > 0)
        {
            clanCardsStats.Add("totalUncommonOwned", totalUncommonOwned.ToString() + "/" + totalUncommon.ToString());
            clanCardsStats.Add("totalUncommonOwnedPercent", ((float)totalUncommonOwned / totalUncommon).ToString(CultureInfo.InvariantCulture));
        }

        if (totalRare > 0)
        {
            clanCardsStats.Add("totalRareOwned", totalRareOwned.ToString() + "/" + totalRare.ToString());
            clanCardsStats.Add("totalRareOwnedPercent", ((float)totalRareOwned / totalRare).ToString(CultureInfo.InvariantCulture));
        }

        if (totalLegendary > 0)
        {
            clanCardsStats.Add("totalLegendaryOwned", totalLegendaryOwned.ToString() + "/" + totalLegendary.ToString());
            clanCardsStats.Add("totalLegendaryOwnedPercent", ((float)totalLegendaryOwned / totalLegendary).ToString(CultureInfo.InvariantCulture));
        }

        if (totalCollector > 0)
        {
            clanCardsStats.Add("totalCollectorOwned", totalCollectorOwned.ToString() + "/" + totalCollector.ToString());
            clanCardsStats.Add("totalCollectorOwnedPercent", ((float)totalCollectorOwned / totalCollector).ToString(CultureInfo.InvariantCulture));
            // The golden, sapphire, frost and wonder ratios are all measured against the clan's
            // collector-card count.
            clanCardsStats.Add("totalGoldenOwned", totalGoldenOwned.ToString() + "/" + totalCollector.ToString());
            clanCardsStats.Add("totalGoldenOwnedPercent", ((float)totalGoldenOwned / totalCollector).ToString(CultureInfo.InvariantCulture));
            clanCardsStats.Add("totalSapphireOwned", totalSapphireOwned.ToString() + "/" + totalCollector.ToString());
            clanCardsStats.Add("totalSapphireOwnedPercent", ((float)totalSapphireOwned / totalCollector).ToString(CultureInfo.InvariantCulture));
            clanCardsStats.Add("totalFrostOwned", totalFrostOwned.ToString() + "/" + totalCollector.ToString());
            clanCardsStats.Add("totalFrostOwnedPercent", ((float)totalFrostOwned / totalCollector).ToString(CultureInfo.InvariantCulture));
            clanCardsStats.Add("totalWonderOwned", totalWonderOwned.ToString() + "/" + totalCollector.ToString());
            clanCardsStats.Add("totalWonderOwnedPercent", ((float)totalWonderOwned / totalCollector).ToString(CultureInfo.InvariantCulture));
        }

        return clanCardsStats;
    }
    #endregion
    #region boost
    public bool HasBattlePointsBoost(int characterID)
    {
        // True only for an unexpired "bpoints" boost, meaning EndTimestamp is strictly later than
        // the current AcuteUtils.Timestamp.
        CardBoost boost;
        return battlePointsBoosts.TryGetValue(characterID, out boost) && boost.EndTimestamp > AcuteUtils.Timestamp;
    }

    /// <summary>
    /// Time of the last successful boost refresh; it stays unchanged on error, so the next call
    /// tries again.
    /// </summary>
    long lastBoostRefreshTimestamp = 0;
    /// <summary>
    /// Load all card boosts
    /// </summary>
    public void LoadCardBoosts()
    {
        // Returns without a call while the last success is within 600 of the current timestamp.
        // Example: with the last refresh at 1000 and now at 1500, 1000 > 900, so the call is
        // skipped; at 1700 it refreshes.
        if(lastBoostRefreshTimestamp > AcuteUtils.Timestamp - 600)
        {
            return;
        }
        API.DoSingleApiCall(new APICall("characters.getBoosters", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                return;
            }
            lastBoostRefreshTimestamp = AcuteUtils.Timestamp;

            // Both dictionaries are replaced rather than cleared, so boosts absent from the reply
            // are dropped.
            cardsBoosts = new Dictionary<int, CardBoost>();
            battlePointsBoosts = new Dictionary<int, CardBoost>();
            
            List<object> boosters = data.Get("boostersData") as List<object>;
            foreach (object obj in boosters)
            {
                CardBoost boost = new CardBoost(new Data(obj));
                // A bpoints boost overwrites earlier ones for its character, while cardsBoosts
                // keeps only the first boost of any type per character.
                if (boost.BoostType == "bpoints")
                {
                    battlePointsBoosts[boost.CharacterID] = boost;
                }
                if (!cardsBoosts.ContainsKey(boost.CharacterID))
                {
                    cardsBoosts.Add(boost.CharacterID, boost);
                }
            }

        }));
    }

    /// <summary>
    /// Get current market price for card
    /// </summary>
    // Fetches bank price only — does NOT upload prices.
    public void CardBankPrice(Card card, Action onPriceReceived)
    {
        // Fetches only the bank price. The reply is applied with card.SetData, then
        // onPriceReceived runs. On error, a popup shows the first message and the callback is not
        // invoked.
        string method = "market.characterBankData";
        var parameters = new Dictionary<string, object>
        {
            { "id", card.ID }
        };
        
        API.DoSingleApiCall(new APICall(method, parameters, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }
            card.SetData(data);
            if (onPriceReceived != null) onPriceReceived();
        }));
    }

    #endregion
}
