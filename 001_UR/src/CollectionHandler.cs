/*
 * Loads and edits the player's card collection, decks, deck formats and certificates through
 * single API calls, passing each result back by callback. The full collection is fetched page by
 * page into CardsDB.Instance.CollectionCards, and each page is parsed in a coroutine before the
 * next page is requested. RefreshCardsOwned later updates only cards already in that dictionary,
 * using the timestamp recorded after the full load, so GetAllCards must run first. Calls that
 * change decks or cards are skipped while MatchmakingMng.RefuseIfInQueue() refuses them, and
 * evolve and devolve re-sync every loaded deck with the card's new owned levels.
 */
using UnityEngine;
using System.Collections.Generic;

public class CollectionHandler
{
    /// <summary>
    /// Raised after collections.setCurrentDeckID succeeds, once the caller's callback and the
    /// Social view have been notified.
    /// </summary>
    public static event System.Action CurrentDeckChanged;
    /// <summary>
    /// Starts at -1 and is set to AcuteUtils.Timestamp when the full paginated load finishes and
    /// after each successful refresh; RefreshCardsOwned sends it as timestampLastUpdate.
    /// </summary>
    private static long timestampLastRefreshCardsOwned = -1;

    /// <summary>
    /// Loads every owned card starting at page 0, then records the refresh timestamp. Only when a
    /// callback is given does it chain two 0.1 s delayed steps (boot text update, then the delta
    /// card data and the per-card collection data) before invoking it, so onCardsLoaded fires only
    /// after both CardsDB loads complete.
    /// </summary>
    public static void GetAllCards(System.Action onCardsLoaded)
    {
        GetAllCardsPagined(0, () => {
            BootProfiler.Mark("  ↳ collections.get (owned, paginated)");
            // Taken after the last page is parsed, so a later RefreshCardsOwned asks only for
            // changes since the full load.
            timestampLastRefreshCardsOwned = AcuteUtils.Timestamp;
            if (onCardsLoaded is System.Action)
            {
                LeanTween.delayedCall(0.1f, () => {
                    Views.Boot.SetFirstLoadingText();
                    LeanTween.delayedCall(0.1f, () => {
                        CardsDB.Instance.GetLastCardsDataFromServer(() => {
                            BootProfiler.Mark("  ↳ GetLastCardsDataFromServer (delta)");
                            CardsDB.Instance.GetCollectionCardsData(() => {
                                BootProfiler.Mark("  ↳ GetCollectionCardsData (per-card file read+parse)");
                                onCardsLoaded.Invoke();
                            });
                        });
                    });
                });
            }
        });
    }

    /// <summary>
    /// Requests one page of 1000 cards and recurses with page + 1 while the response says
    /// hasNextPage is true. For example, if the server pages as asked, 2,500 cards take calls for
    /// pages 0, 1 and 2. Any error shows a popup and logs out, and onAllCardsLoaded is then never
    /// called.
    /// </summary>
    private static void GetAllCardsPagined(int page, System.Action onAllCardsLoaded)
    {
        API.DoSingleApiCall(new APICall(
            "collections.get",
            new Dictionary<string, object> {
                { "page", page },
                { "nbPerPage", 1000 }
            },
            (Data data, ErrorsData errors) => {
                // Fail loud : toute erreur termine la session.
                if (errors != null && errors.HasErrors()) {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    ServerMng.Instance.Logout();
                    return;
                }
                // The dictionary is created lazily by the first page, and later pages add to it.
                if (CardsDB.Instance.CollectionCards == null)
                {
                    CardsDB.Instance.CollectionCards = new Dictionary<int, Card>();
                }
                // v0.22.31 — parse any 1000-card page off the UI thread, in slices.
                // Page 1 carries the bulk of all card JSON; parsing the whole
                // collection inline in the response callback was the frozen-boot stall.
                CardsDB.Instance.StartCoroutine(ParseCollectionPageSliced(data, () => {
                    Views.Boot.SetFirstLoadingText();
                    // `hasNextPage` est un Boolean réel.
                    if (data.Exist("hasNextPage") && data.Get<bool>("hasNextPage"))
                    {
                        GetAllCardsPagined(page + 1, onAllCardsLoaded);
                    }
                    else if (onAllCardsLoaded is System.Action)
                    {
                        onAllCardsLoaded.Invoke();
                    }
                }));
            }
        ));
    }

    // v0.22.31 — build one page's cards via Offload.RunEach, with a fallback to the
    // plain synchronous loop if the sliced parse fails, so no card is lost. Then
    // write the dictionary on the main thread.
    private static System.Collections.IEnumerator ParseCollectionPageSliced(Data data, System.Action done)
    {
        // Builds Card objects from one page into a local list first and only then adds them to the
        // shared dictionary, so the dictionary is written in a single step at the end.
        var collection = data.Get<List<object>>("collection");
        var parsed = new List<Card>(collection.Count);
        // Each raw entry yields one Card carrying its base, collection and market data, all read
        // from the same Data wrapper.
        System.Action<object> parseOne = (object c) => {
            Data cardData = new Data(c);
            Card card = new Card(cardData);
            card.CollectionData = new CollectionData(cardData);
            card.MarketData = new MarketData(cardData);
            parsed.Add(card);
        };
        bool parseFailed = false;
        // The error callback only sets a flag; the page is not abandoned at that point.
        yield return Offload.RunEach(collection, parseOne, (System.Exception e) => { parseFailed = true; });
        if (parseFailed)
        {
            // Cards parsed before the failure are discarded so the synchronous pass cannot add any
            // card twice.
            parsed.Clear();
            foreach (var raw in collection)
                parseOne(raw); // fallback — exact pre-v0.22.31 behavior
        }
        // Dictionary.Add throws if a card ID is already present, for example the same ID appearing
        // on two pages or a card already loaded.
        foreach (Card card in parsed)
            CardsDB.Instance.CollectionCards.Add(card.ID, card);
        // Called only after every card of the page is in the dictionary, which is what lets the
        // caller move on to the next page.
        done();
    }

    /// <summary>
    /// Asks for cards changed since the last recorded timestamp and updates the matching Card
    /// objects in place. Cards not already loaded are ignored, so this depends on GetAllCards
    /// having filled CollectionCards. On error it shows a popup and returns without calling
    /// onRefreshDone or moving the timestamp.
    /// </summary>
    public static void RefreshCardsOwned(System.Action onRefreshDone)
    {
        API.DoSingleApiCall(new APICall(
            "collections.get",
            new Dictionary<string, object> {
                { "timestampLastUpdate", timestampLastRefreshCardsOwned }
            },
            (Data data, ErrorsData errors) => {
                if (errors != null && errors.HasErrors()) {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    return;
                }
                timestampLastRefreshCardsOwned = AcuteUtils.Timestamp;

                var collection = data.Get<List<object>>("collection");
                foreach (var c in collection)
                {
                    Data cardData = new Data(c);
                    Card card;
                    // A missing ID leaves card null, and the type test below then skips it.
                    CardsDB.Instance.CollectionCards.TryGetValue(cardData.Get<int>("id"), out card);

                    if (card is Card)
                    {
                        card.SetData(cardData);
                        card.CollectionData = new CollectionData(cardData);
                        card.MarketData = new MarketData(cardData);
                    }
                }

                if (onRefreshDone is System.Action)
                {
                    onRefreshDone.Invoke();
                }
            }
        ));
    }

    /// <summary>
    /// Public entry point that allows one retry. deckFormatID -1 means no filter is sent.
    /// </summary>
    public static void GetDecks(GameObject caller, System.Action<List<Deck>> onDecksLoaded, System.Action onNoDecks = null, long deckFormatID = -1)
    {
        RequestDecks(caller, onDecksLoaded, onNoDecks, deckFormatID, true);
    }

    // collections.decks peut partir avant que le joueur ne soit complètement
    // authentifié. En cas d'erreur ou de response sans decks, on retente UNE fois
    // avant de donner up et d'appeler onNoDecks.
    private static void RequestDecks(GameObject caller, System.Action<List<Deck>> onDecksLoaded, System.Action onNoDecks, long deckFormatID, bool mayRetry)
    {
        // Shared by the error, transport-failure and missing-decks paths. The first failure
        // re-issues the request with mayRetry false, and a second failure calls onNoDecks. Nothing
        // runs if caller is null, which in Unity also covers a destroyed GameObject.
        System.Action giveUpOrRetry = () => {
            if (caller == null) return;
            if (mayRetry) {
                RequestDecks(caller, onDecksLoaded, onNoDecks, deckFormatID, false);
            } else if (onNoDecks is System.Action) {
                onNoDecks.Invoke();
            }
        };

        API.DoSingleApiCall(new APICall(
            "collections.decks",
            deckFormatID != -1 ? new Dictionary<string, object> { { "deckFormatID", deckFormatID} } : null,
            (Data data, ErrorsData errors) => {
                // Without an onDecksLoaded callback the response is ignored, with no retry and no
                // onNoDecks call.
                if (onDecksLoaded is not System.Action<List<Deck>>) return;
                if (errors != null && errors.HasErrors()) {
                    giveUpOrRetry();
                    return;
                }
                var listDecks = data != null ? data.Get<List<object>>("decks") : null;
                if (listDecks == null) {
                    giveUpOrRetry();
                    return;
                }

                List<Deck> decks = new List<Deck>();
                foreach (var d in listDecks)
                    decks.Add(new Deck(new Data(d)));

                if (caller == null) return;
                // An empty deck list goes to onNoDecks when one is given. Otherwise onDecksLoaded
                // receives the empty list.
                if (decks.Count < 1 && onNoDecks is System.Action) {
                    onNoDecks.Invoke();
                    return;
                }

                onDecksLoaded.Invoke(decks);
            },
            // Chemin d'erreur de la requête : passe par giveUpOrRetry.
            (string _) => giveUpOrRetry()
        ));
    }

    /// <summary>
    /// Non-positive IDs return without a request or callback. The response is not checked for
    /// errors, and the callback runs only when a deck object is present.
    /// </summary>
    public static void GetDeckCharacters(long deckID, System.Action<List<CardInDeck>> onDeckLoaded)
    {
        if (deckID <= 0) return;

        API.DoSingleApiCall(new APICall(
            "collections.deck",
            new Dictionary<string, object> { { "id", deckID } },
            (Data data, ErrorsData errors) => {
                if (onDeckLoaded is System.Action<List<CardInDeck>> && data.Exist("deck"))
                {
                    List<CardInDeck> characters = new List<CardInDeck>();
                    foreach (var c in (data.GetData("deck").Get("characters") as List<object>))
                        characters.Add(new CardInDeck(new Data(c)));

                    onDeckLoaded.Invoke(characters);
                }
            }
        ));
    }

    /// <summary>
    /// Sets the server's current deck. On success the caller's callback runs first, then the Social
    /// view is notified, then CurrentDeckChanged is raised. On error only a popup is shown.
    /// </summary>
    public static void SelectDeck(Deck deck, System.Action onDeckSelected)
    {
        if (MatchmakingMng.RefuseIfInQueue()) return;
        API.DoSingleApiCall(new APICall(
            "collections.setCurrentDeckID",
            new Dictionary<string, object> { { "id", deck.ID } },
            (Data data, ErrorsData errors) => {
                if (errors != null && errors.HasErrors()) {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    return;
                }

                if (onDeckSelected is System.Action) onDeckSelected.Invoke();
                Views.Social.NotifyCurrentDeckChanged();
                CurrentDeckChanged?.Invoke();
            }
        ));
    }

    // Save deck. onRefused reporte l'errorCode serveur pour que le caller d'edit
    // affiche le message exact au lieu d'une Popup générique. Le callback par défaut
    // reste la Popup si aucun onRefused n'est fourni.
    public static void SaveDeck(Deck deck, System.Action onDeckSaved, System.Action<int, string> onRefused = null)
    {
        if (MatchmakingMng.RefuseIfInQueue()) return;
        // Sends the deck's temporary (edited) cards and name rather than its saved state.
        var parameters = new Dictionary<string, object> { { "charactersData", deck.GetTemporaryCardsToSend() }, { "name", deck.TemporaryName } };
        // Only decks with a positive ID send it, so a deck with ID 0 or below is sent without one.
        if (deck.ID > 0) parameters.Add("id", deck.ID);
        API.DoSingleApiCall(new APICall(
            "collections.saveDeck",
            parameters,
            (Data data, ErrorsData errors) => {
                // Every refusal is reported to telemetry with the first error's code, whether or
                // not onRefused is supplied.
                if (errors != null && errors.HasErrors()) {
                    // screen_view avec le code serveur joint.
                    Telemetry.ScreenView("deck_invalid", "code=" + errors.Errors[0].ErrorCode);
                    // onRefused traite le refus ; sinon on montre la Popup générique.
                    if (onRefused is System.Action<int, string>) onRefused.Invoke(errors.Errors[0].ErrorCode, errors.Errors[0].Message);
                    else
                        Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    return;
                }

                // HasBeenSaved receives the server's ID and name, which gives a new deck its ID
                // for later saves. Without a deck in the response, onDeckSaved is not called.
                if (data.Exist("deck"))
                {
                    var mdata = data.GetData("deck");
                    deck.HasBeenSaved(mdata.Get<long>("id"), mdata.Get<string>("name"));

                    if (onDeckSaved is System.Action) onDeckSaved.Invoke();
                }
            }
        ));
    }

    /// <summary>
    /// Deletes by ID. Errors show a popup and skip onDeckRemoved.
    /// </summary>
    public static void RemoveDeck(Deck deck, System.Action onDeckRemoved)
    {
        if (MatchmakingMng.RefuseIfInQueue()) return;
        API.DoSingleApiCall(new APICall(
            "collections.deleteDeck",
            new Dictionary<string, object> { { "id", deck.ID } },
            (Data data, ErrorsData errors) => {
                if (errors != null && errors.HasErrors()) {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    return;
                }

                if (onDeckRemoved is System.Action) onDeckRemoved.Invoke();
            }
        ));
    }

    /// <summary>
    /// The tap is logged before the request, so it is counted even when the call fails. The server
    /// parameters are sent as given, without local checks.
    /// </summary>
    public static void EvolveCard(Card c, int level, string state, int quantity, System.Action onEvolveDone, System.Action onEvolveFailed)
    {
        if (MatchmakingMng.RefuseIfInQueue()) return;
        Telemetry.Tap("evolve", null);
        API.DoSingleApiCall(new APICall(
            "collections.evolve",
            new Dictionary<string, object> { { "id", c.ID }, { "level", level }, { "state", state }, { "quantity", quantity } },
            (Data data, ErrorsData errors) => {
                if (errors != null && errors.HasErrors()) {
                    // L'évolution a échoué : signalée avec le code serveur et la carte.
                    Telemetry.ScreenView("evo_blocked_clintz", "code=" + errors.Errors[0].ErrorCode + ";card=" + c.ID);
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    if (onEvolveFailed is System.Action) onEvolveFailed.Invoke();
                    return;
                }

                // Player and card collection data are updated from the response before
                // reconciling, so decks see the new owned levels. The done callback runs last,
                // after decks are reconciled.
                PlayerMng.Instance.Player.SetData(data.GetData("player"));
                c.CollectionData.SetData(data.GetData("collectionCharacter"));
                // v0.22.32 — an evolution can change the card's owned level; reconcile
                // the loaded decks before the deck editor re-renders.
                ReconcileDecksWithOwned(c);
                if (onEvolveDone is System.Action) onEvolveDone.Invoke();

            }
        ));
    }

    /// <summary>
    /// Mirrors EvolveCard without telemetry: on error a popup then onDevolveFailed, and on success
    /// the same player, card and deck updates before onDevolveDone.
    /// </summary>
    public static void DevolveCard(Card c, int level, string state, int quantity, System.Action onDevolveDone, System.Action onDevolveFailed)
    {
        if (MatchmakingMng.RefuseIfInQueue()) return;
        API.DoSingleApiCall(new APICall(
            "collections.devolve",
            new Dictionary<string, object> { { "id", c.ID }, { "level", level }, { "state", state }, { "quantity", quantity } },
            (Data data, ErrorsData errors) => {
                if (errors != null && errors.HasErrors()) {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    if (onDevolveFailed is System.Action) onDevolveFailed.Invoke();
                    return;
                }

                PlayerMng.Instance.Player.SetData(data.GetData("player"));
                c.CollectionData.SetData(data.GetData("collectionCharacter"));
                ReconcileDecksWithOwned(c);
                if (onDevolveDone is System.Action) onDevolveDone.Invoke();

            }
        ));
    }

    // v0.22.32 — called after any level change to an owned card (evolve/devolve).
    // Lets every loaded deck reconcile its slots with the card's owned levels.
    private static void ReconcileDecksWithOwned(Card c)
    {
        // No decks loaded yet means nothing to reconcile.
        if (Views.Social.LoadedDecks == null) return;
        foreach (var deck in Views.Social.LoadedDecks.Values)
            deck.ReconcileOwnedLevels(c);
    }

    /// <summary>
    /// The callback runs only when the response has a deckFormats entry. Errors show a popup and no
    /// callback.
    /// </summary>
    public static void GetAllDeckFormats(System.Action<List<DeckFormat>> onDeckFormatLoaded){
        API.DoSingleApiCall(new APICall(
            "deckformats.get",
            null,
            (Data data, ErrorsData errors) => {
                if (errors != null && errors.HasErrors()) {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    return;
                }

                if (data.Exist("deckFormats"))
                {
                    var deckFormat = data.Get("deckFormats") as List<object>;
                    List<DeckFormat> deckFormats = new List<DeckFormat>();

                    foreach (object df in deckFormat)
                        deckFormats.Add(new DeckFormat(new Data(df)));

                    if (onDeckFormatLoaded is System.Action<List<DeckFormat>>)
                    {
                        onDeckFormatLoaded(deckFormats);
                    }

                }

            }
        ));
    }

    // Certificates list — collections.certificates returns two lists:
    // ileCertificates go to onlyILE, reCertificates go to onlyTournament.
    public static void LoadCertificates(System.Action<List<CardCertificate>, List<CardCertificate>> onCertificatesReceived)
    {
        API.DoSingleApiCall(new APICall(
            "collections.certificates",
            null,
            (Data data, ErrorsData errors) => {
                if (errors != null && errors.HasErrors()) {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    return;
                }

                // Both lists start empty, so a missing key yields an empty list rather than null,
                // and the callback always runs after a successful response.
                List<CardCertificate> onlyILE = new List<CardCertificate>();
                List<CardCertificate> onlyTournament = new List<CardCertificate>();

                if (data.Exist("ileCertificates"))
                {
                    foreach (var cert in data.Get("ileCertificates") as List<object>)
                    {
                        onlyILE.Add(new CardCertificate(new Data(cert)));
                    }
                }

                if (data.Exist("reCertificates"))
                {
                    foreach (var cert in data.Get("reCertificates") as List<object>)
                    {
                        onlyTournament.Add(new CardCertificate(new Data(cert)));
                    }
                }

                if (onCertificatesReceived is System.Action<List<CardCertificate>, List<CardCertificate>>)
                {
                    onCertificatesReceived(onlyILE, onlyTournament);
                }

            }
        ));
    }

}
