/*
 * Wraps the game server's market calls for the client: market summaries, price trends, sale lists
 * and histories, buying, selling to the public, to one named player or with type "kate",
 * cancelling, ceding, and each step of a price negotiation. Every request goes through
 * API.DoSingleApiCall with a parameter dictionary and a reply lambda. An error reply mostly ends
 * in a popup, while a good one is parsed from Data into MarketData, MarketOffer, Card,
 * MarketNegotiation or CedeCandidate before the caller's callback runs. Successful sales,
 * purchases and cancellations also update state kept elsewhere: the player in PlayerMng, owned
 * copies in CardsDB, and the cached sale counts in GameMng's ClientParameters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every member is static, and apart from the two events the class holds no data of its own, so
/// none of the calls need an instance of this component.
/// </summary>
public class MarketHandler : MonoBehaviour
{
    /// <summary>
    /// A confirmation popup before buying any card
    /// </summary>
    public static bool IsConfirmationPopupEnabled => PlayerMng.Instance.ProfileParameters["market_purchaseconfirm"];

    /// <summary>
    /// Whether the server offers lots (several copies for one price, one buyer).
    /// </summary>
    public static bool LotsOpen => GameMng.Instance != null && GameMng.Instance.ClientParameters != null && GameMng.Instance.ClientParameters.MarketLots;

    /// <summary>
    /// Whether the server offers negotiable sales (buyer names a price).
    /// </summary>
    public static bool NegotiationOpen => GameMng.Instance != null && GameMng.Instance.ClientParameters != null && GameMng.Instance.ClientParameters.MarketNegotiation;

    /// <summary>
    /// Smallest lot a seller may put up, copies.
    /// </summary>
    public const int MinLotCopies = 2;

    /// <summary>
    /// Largest lot a seller may put up, copies.
    /// </summary>
    public const int MaxLotCopies = 10000;

    /// <summary>
    /// The smallest price per copy a lot may carry, in clintz.
    /// </summary>
    public const long MinCedePricePerCopy = 50;

    /// <summary>
    /// Raised once a sale has changed the player, so the missions can be
    /// checked again.
    /// </summary>
    public static event Action MissionsChanged;

    /// <summary>
    /// Asks the catalogue to run the make-an-offer flow for a negotiable listing.
    /// </summary>
    public static event Action<MarketOffer> MakeOfferRequested;

    /// <summary>
    /// Asks for the market summary filtered by edition, "all" by default, and hands back one
    /// MarketData per entry under "marketCharacters". On an error reply only a popup is shown and
    /// onMarketLoaded is never called, so a caller waiting on it gets no answer.
    /// </summary>
    public static void LoadMarket(Action<List<MarketData>> onMarketLoaded, string edition = "all")
    {
        string call = "market.characters";
        Dictionary<string, object> parameters = new Dictionary<string, object>(){
            {"onlyState", edition}
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                // Only the first error's message is shown, even when the reply carries several;
                // the other calls here follow the same rule.
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                }
                else
                {
                    // With no callback the reply is not parsed at all.
                    if (onMarketLoaded != null)
                    {
                        List<MarketData> listData = new List<MarketData>();

                        List<object> cardsData = data.Get<List<object>>("marketCharacters");
                        foreach (object cardData in cardsData)
                        {
                            listData.Add(new MarketData(new Data(cardData)));
                        }

                        onMarketLoaded.Invoke(listData);
                    }
                }

            }
            )
        );
    }

    /// <summary>
    /// Passes back the value DoSingleApiCall returns for this request; the trend itself arrives
    /// later through onTrendReceived.
    /// </summary>
    public static long GetMarketTrend(int cardID, string state, Action<int, int, int> onTrendReceived)
    {
        string call = "market.trend";

        Dictionary<string, object> parameters = new Dictionary<string, object>{
            {"id", cardID},
            {"state", state}
        };

        return API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                }
                else
                {
                    if (onTrendReceived != null)
                    {
                        // The three figures come from the "trend" block under the keys "before",
                        // "after" and "evolution".
                        Data trendData = data.GetData("trend");
                        int prevTrend = trendData.Get<int>("before");
                        int currentTrend = trendData.Get<int>("after");
                        int evoTrend = trendData.Get<int>("evolution");

                        // The argument order matches the reads above: previous, then current, then
                        // evolution. Swapping it at either end would mislabel the numbers without
                        // any error.
                        onTrendReceived.Invoke(prevTrend, currentTrend, evoTrend);
                    }
                }

            }
            )
        );
    }

    /// <summary>
    /// Loads one page of private offers addressed to the player. False means the
    /// catalogue is exhausted.
    /// </summary>
    public static void LoadPrivateSales(int page, Action<List<MarketOffer>, bool> onPrivateSalesLoaded, string search = "")
    {
        // Fifty per page, sorted by price in ascending order; page is sent exactly as given, and
        // ProbeSalesCount uses 0 for the first page.
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            {"page", page},
            {"nbPerPage", 50},
            {"sortBy", "price"},
            {"orderBy", "asc"},
            {"groupType", "all"},
        };
        // search is added only when it is non-empty, so an empty string sends no search field at
        // all.
        AddSearch(parameters, search);

        // The second lambda given to APICall gets a failure string, which is ignored here. It
        // reports the same null and false as an error reply, but without a popup.
        API.DoSingleApiCall(new APICall("market.privateSales", parameters,
            (Data data, ErrorsData errors) =>
            {
                // This return comes before the error check, so without a callback even an error
                // reply shows no popup.
                if (onPrivateSalesLoaded == null)
                {
                    return;
                }

                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    // A null list with false tells the caller that the load failed and that no
                    // further page should be asked for.
                    onPrivateSalesLoaded(null, false);
                }
                else
                {
                    // ReadOfferPage also returns null when the reply has no "sales" list, so a
                    // null list does not always mean an error reply.
                    onPrivateSalesLoaded(ReadOfferPage(data, "sales"), HasNextPage(data));
                }
            },
            (string _) => { if (onPrivateSalesLoaded != null) onPrivateSalesLoaded(null, false); }));
    }

    /// <summary>
    /// Loads one page of the player's own open sales. False on a failed request.
    /// </summary>
    public static void LoadMySales(int page, Action<List<MarketOffer>, bool> onPrivateSalesLoaded, string search = "")
    {
        // Same shape as LoadPrivateSales, but it calls "market.currentSales" and sends no sorting
        // or grouping fields.
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            {"page", page},
            {"nbPerPage", 50},
        };
        AddSearch(parameters, search);

        API.DoSingleApiCall(new APICall("market.currentSales", parameters,
            (Data data, ErrorsData errors) =>
            {
                if (onPrivateSalesLoaded == null)
                {
                    return;
                }

                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    onPrivateSalesLoaded(null, false);
                }
                else
                {
                    onPrivateSalesLoaded(ReadOfferPage(data, "sales"), HasNextPage(data));
                }
            },
            (string _) => { if (onPrivateSalesLoaded != null) onPrivateSalesLoaded(null, false); }));
    }

    /// <summary>
    /// The sizes of the two sale lists, so a summons can say how many are waiting
    /// before the player opens one. Taken from the server's parameters when they
    /// hold them; probed otherwise.
    /// </summary>
    public static void ProbeSalesCounts(Action<int, int> onCounted)
    {
        if (onCounted == null)
        {
            return;
        }

        // The cached counts in ClientParameters win whenever HasSalesCounts is set. In that case
        // no request is made and onCounted runs before this method returns.
        ClientParams client = GameMng.Instance != null ? GameMng.Instance.ClientParameters : null;
        if (client != null && client.HasSalesCounts)
        {
            onCounted(client.CurrentSalesCount, client.PrivateSalesCount);
            return;
        }

        // -1 means "not answered yet". A real count, even the 0 from a failed probe, is never
        // negative, so report fires only once both answers are in. Example: if the current-sales
        // probe answers 3 first, report sees priv at -1 and waits; when the private probe then
        // answers 0, onCounted(3, 0) runs.
        int mine = -1;
        int priv = -1;
        System.Action report = () =>
        {
            if (mine >= 0 && priv >= 0)
            {
                onCounted(mine, priv);
            }
        };

        // The two probes run on their own and may answer in either order; report covers both
        // orders.
        ProbeSalesCount("market.currentSales", (int n) => { mine = n; report(); });
        ProbeSalesCount("market.privateSales", (int n) => { priv = n; report(); });
    }

    /// <summary>
    /// Keeps the sizes a player has just changed from waiting for the next push:
    /// a reloaded banner number would otherwise stay stale until one arrived.
    /// </summary>
    private static void AdjustSalesCounts(int currentDelta, int privateDelta)
    {
        // Without GameMng or ClientParameters there are no cached counts to keep in step, so the
        // change is dropped.
        ClientParams client = GameMng.Instance != null ? GameMng.Instance.ClientParameters : null;
        if (client == null)
        {
            return;
        }

        // A zero delta skips its call. Example: a cancelled sale passes (-1, 0) and touches only
        // the current-sales count.
        if (currentDelta != 0)
        {
            client.AdjustCurrentSalesCount(currentDelta);
        }

        if (privateDelta != 0)
        {
            client.AdjustPrivateSalesCount(privateDelta);
        }
    }

    // A minimal first page is all the length is read from.
    private static void ProbeSalesCount(string apiCall, Action<int> onCount)
    {
        // The count is the length of page 0 at 50 per page, so it ranges from 0 to 50.
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            {"page", 0},
            {"nbPerPage", 50},
        };

        API.DoSingleApiCall(new APICall(apiCall, parameters,
            (Data data, ErrorsData errors) =>
            {
                // An error reply, a failed request and a missing "sales" list all answer 0, so
                // each of these outcomes still calls onCount instead of leaving ProbeSalesCounts
                // waiting.
                if (errors != null && errors.HasErrors())
                {
                    onCount(0);
                    return;
                }

                List<object> sales = data != null ? data.Get<List<object>>("sales") : null;
                onCount(sales != null ? sales.Count : 0);
            },
            (string _) => { onCount(0); }));
    }

    private static void AddSearch(Dictionary<string, object> parameters, string search)
    {
        if (!string.IsNullOrEmpty(search))
        {
            parameters.Add("search", search);
        }
    }

    /// <summary>
    /// Turns the list under key into MarketOffers, each holding its own Card built from the entry's
    /// "character" block. Returns null when data is null or has no list under key, and an empty
    /// list when the list is empty.
    /// </summary>
    private static List<MarketOffer> ReadOfferPage(Data data, string key)
    {
        List<object> offersData = data != null ? data.Get<List<object>>(key) : null;
        if (offersData == null)
        {
            return null;
        }

        List<MarketOffer> offers = new List<MarketOffer>();
        foreach (object offerData in offersData)
        {
            Data offerFields = new Data(offerData);
            offers.Add(new MarketOffer(offerFields, ReadOfferCard(offerFields.GetData("character"))));
        }
        return offers;
    }

    /// <summary>
    /// The card a listing describes. When the server sends no evolutions, they
    /// are filled in from the local catalogue.
    /// </summary>
    private static Card ReadOfferCard(Data characterData)
    {
        // The card is built from the listing first. Catalogue data is applied only when the
        // listing has no evolutions and the local catalogue holds an entry with that ID that does;
        // otherwise the card stays as the server sent it.
        Card card = new Card(characterData);
        if (card.Evos == null
            && CardsDB.Instance != null && CardsDB.Instance.CardsData != null
            && CardsDB.Instance.CardsData.TryGetValue(card.ID, out CardData pattern)
            && pattern.Evos != null)
        {
            card.SetCardData(pattern);
        }

        return card;
    }

    private static bool HasNextPage(Data data)
    {
        // A missing flag reads as false, which ends paging instead of failing.
        return data != null && data.Exist("hasNextPage") && data.Get<bool>("hasNextPage");
    }

    /// <summary>
    /// Cancels one of the player's own listings by its OfferID. On an error onSaleCancelled is not
    /// called, and no failure lambda is passed.
    /// </summary>
    public static void CancelSale(MarketOffer mO, Action onSaleCancelled)
    {
        string call = "market.cancelCurrentSale";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            {"id", mO.OfferID}
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                }
                else
                {
                    // The cached current-sales count drops by one before onSaleCancelled runs, so
                    // anything redrawn from the callback already sees the new size.
                    AdjustSalesCounts(-1, 0);

                    if (onSaleCancelled != null)
                        onSaleCancelled();
                }

            }
            )
        );
    }

    /// <summary>
    /// Shares "market.history" with GetPurchasesHistory; only the "history" field differs. Both
    /// read their entries from the "history" key of the reply, not from a key named after that
    /// field's value.
    /// </summary>
    public static void GetSalesHistory(int page, Action<List<MarketOffer>, bool> onHistoryLoaded)
    {
        string call = "market.history";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            {"page", page},
            {"nbPerPage", 50},
            {"history", "sales"}
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (onHistoryLoaded == null)
                {
                    return;
                }

                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    onHistoryLoaded(null, false);
                }
                else
                {
                    onHistoryLoaded(ReadOfferPage(data, "history"), HasNextPage(data));
                }
            },
            (string _) => { if (onHistoryLoaded != null) onHistoryLoaded(null, false); }));
    }

    /// <summary>
    /// Identical to GetSalesHistory apart from asking for "purchases"; keep the two in step when
    /// changing how the reply is read.
    /// </summary>
    public static void GetPurchasesHistory(int page, Action<List<MarketOffer>, bool> onHistoryLoaded)
    {
        string call = "market.history";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            {"page", page},
            {"nbPerPage", 50},
            {"history", "purchases"}
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (onHistoryLoaded == null)
                {
                    return;
                }

                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    onHistoryLoaded(null, false);
                }
                else
                {
                    onHistoryLoaded(ReadOfferPage(data, "history"), HasNextPage(data));
                }
            },
            (string _) => { if (onHistoryLoaded != null) onHistoryLoaded(null, false); }));
    }

    /// <summary>
    /// Lists the offers for one card, page by page, with up to maxCountResult per page (999 by
    /// default), and passes back DoSingleApiCall's value for the request.
    /// </summary>
    public static long LoadOffers(Card card, Action<List<MarketOffer>> onOffersLoaded, int page = 0, int maxCountResult = 999, string edition = "all", string saleKind = "all", bool hideNegotiable = false)
    {
        string call = "market.characterSales";
        Dictionary<string, object> parameters = new Dictionary<string, object>{
            {"id", card.ID},
            {"page", page},
            {"nbPerPage", maxCountResult},
            {"onlyState", edition}
        };

        // saleKind and hideNegotiable are sent only while lots are open; otherwise both arguments
        // are ignored, hideNegotiable included. An empty or null saleKind falls back to "all".
        if (LotsOpen)
        {
            parameters.Add("saleKind", string.IsNullOrEmpty(saleKind) ? "all" : saleKind);
            parameters.Add("hideNegotiable", hideNegotiable);
        }

        return API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);

                    if (onOffersLoaded != null)
                        onOffersLoaded(null);
                }
                else
                {
                    if (onOffersLoaded != null)
                    {
                        // A reply with no "sales" list yields null, the same signal as an error,
                        // not an empty list.
                        List<object> offersData = data != null ? data.Get<List<object>>("sales") : null;
                        if (offersData == null)
                        {
                            onOffersLoaded(null);
                            return;
                        }

                        List<MarketOffer> offers = new List<MarketOffer>();
                        foreach (object offerData in offersData)
                        {
                            // Each offer is built with the card passed in, not one read from the
                            // reply, so every offer in the list shares that Card instance.
                            offers.Add(new MarketOffer(new Data(offerData), card));
                        }

                        onOffersLoaded(offers);
                    }
                }

            },
            (string _) =>
            {
                if (onOffersLoaded != null)
                    onOffersLoaded(null);
            }
            )
        );
    }

    /// <summary>
    /// Buys an offer: by make-offer on a negotiable listing, by a confirmation
    /// naming the total on a lot, and by the player's own Buy popup everywhere else.
    /// </summary>
    public static void BuyOffer(MarketOffer mO, Action onOfferBought, GameObject buyPrefab, Action onOfferBuyError = null, string sfx = "slotmachine_bet_plus")
    {
        // The checks run in this order. A negotiable listing never reaches a purchase here, even
        // if it is also a lot: it only raises MakeOfferRequested, and with no subscriber nothing
        // happens and neither callback runs.
        if (mO.IsNegotiable)
        {
            MakeOfferRequested?.Invoke(mO);
            return;
        }

        // Lots are confirmed even when the player has turned purchase confirmation off, because
        // that setting is only checked after this branch. Declining either popup calls
        // onOfferBuyError, so it serves for cancelling as well as for failure.
        if (mO.IsLot)
        {
            // The price is one figure for the whole lot, so this states its total
            // outright rather than leaving the player to multiply by the size.
            Popups.Instance.Show(
                T._("Buy {0}?", mO.Card.Name),
                T._("Confirm your purchase of a lot of {0} {1} for {2} Clintz in total?",
                    BradaRio.GetCleanNumber(mO.Quantity), "<font=\"KOMIKAX_\">" + mO.Card.Name + "</font>", BradaRio.GetCleanNumber(mO.Price)),
                yesCallback: () => OnBuyOfferYes(mO, onOfferBought, buyPrefab, onOfferBuyError, sfx),
                noCallback: () => { onOfferBuyError?.Invoke(); });
            return;
        }

        // Skip the confirmation popup
        if (!IsConfirmationPopupEnabled)
        {
            // With confirmation off, the purchase request goes out at once.
            OnBuyOfferYes(mO, onOfferBought, buyPrefab, onOfferBuyError, sfx);
            return;
        }

        // Popups for buy confirmation
        Popups.Instance.Show(
            T._("Buy {0}?", mO.Card.Name),
            T._("Do you really want to buy {0} for {1} clintz?", "<font=\"KOMIKAX_\">" + mO.Card.Name + "</font>", mO.Price),
            yesCallback: () => OnBuyOfferYes(mO, onOfferBought, buyPrefab, onOfferBuyError, sfx),
            noCallback: () => { onOfferBuyError?.Invoke(); });
    }

    /// <summary>
    /// Sends the purchase by OfferID and, on success, applies its effects in this order: sound,
    /// player data from the reply, toast, owned copies, telemetry, the private-sales count, then
    /// onOfferBought. No failure lambda is passed, so a request that fails without a reply calls
    /// neither callback.
    /// </summary>
    static void OnBuyOfferYes(MarketOffer mO, Action onOfferBought, GameObject buyPrefab, Action onOfferBuyError, string sfx)
    {
        string call = "market.purchase";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "id", mO.OfferID }
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    // Every error reply is logged under this one screen name with its error code
                    // and the offer price, then shown in a popup whose third argument is true.
                    Telemetry.ScreenView("market_insufficient_clintz",
                        "code=" + errors.Errors[0].ErrorCode + ";price=" + mO.Price);
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, true);

                    if (onOfferBuyError != null)
                        onOfferBuyError();
                }
                else
                {
                    SoundMng.Instance.PlaySFX(sfx, 1f);

                    // From the response
                    if (data != null && !data.IsNull() && data.Exist("player") && data.Get("player") != null)
                    {
                        // The player is replaced only when the reply carries a non-null "player"
                        // block; otherwise the old data stays.
                        PlayerMng.Instance.Player.SetData(data.GetData("player"));
                    }

                    if (Toasts.Instance != null)
                    {
                        // After the toast, mO.Quantity copies are added at the offer's level and
                        // state. Example: buying a lot of 5 adds 5 owned copies in one step.
                        Toasts.Instance.ShowToast(T._("Bought") + " · " + mO.Card.Name);
                    }

                    // CollectionCards contains all the collection cards (including the json owners data
                    // whereas CardDb only contains card data (pattern) related to the normal card from player/news.json
                    CardsDB.Instance.CollectionCards[mO.Card.ID].CollectionData.AddOwned(mO.Level, mO.State, mO.Quantity);

                    // Debug info server side
                    Telemetry.Tap("market_buy", "card=" + mO.Card.ID + ";price=" + mO.Price);
                    // Buying a leader adds a second telemetry event on top of the market one.
                    if (mO.Card.IsLeader)
                    {
                        // Debug info server side
                        Telemetry.ScreenView("leader_obtained", "market");
                    }

                    // Debug info server side
                    FirebaseMng.Instance.LogEvent("spend_clintz", new Dictionary<string, object>()
                    {
                        { "type", "market" },
                        { "quantity", mO.Price }
                    });

                    // A bought private offer leaves the private sales list.
                    AdjustSalesCounts(0, mO.IsPrivate ? -1 : 0);

                    // Only a bought private offer lowers a count; a public purchase leaves both
                    // cached counts as they are.
                    if (onOfferBought != null)
                        onOfferBought();
                }

            }
            )
        );
    }

    /// <summary>
    /// Settles the results of a sale in the collection: the seller's own copies
    /// when the server sends them, otherwise removes the copies that went.
    /// </summary>
    static void ApplySaleToCollection(Data data, Card card, int level, string state, int quantity)
    {
        // When the reply has a full "collectionCharacter" block, it replaces the card's collection
        // data and nothing is subtracted.
        if (data.Exist("collectionCharacter") && data.Get("collectionCharacter") != null)
        {
            card.CollectionData.SetData(data.GetData("collectionCharacter"));
            return;
        }

        // Without a "sale" block the requested quantity is removed. With one, only
        // nbSalesSuccessfull copies are removed, and a block missing that field removes none.
        // Example: asking to sell 5 with nbSalesSuccessfull 3 removes 3.
        int sold = quantity;
        if (data.Exist("sale") && data.Get("sale") != null)
        {
            Data saleData = data.GetData("sale");
            sold = saleData.Exist("nbSalesSuccessfull") ? saleData.Get<int>("nbSalesSuccessfull") : 0;
        }

        // Zero or a negative count removes nothing.
        if (sold > 0)
        {
            card.CollectionData.RemoveFromOwned(level, state, sold);
        }
    }

    static void ApplySaleToPlayer(Data data)
    {
        // Without a non-null "player" block the current player data is kept.
        if (data.Exist("player") && data.Get("player") != null)
        {
            PlayerMng.Instance.Player.SetData(data.GetData("player"));
        }

        // MissionsChanged fires after every successful sale that reaches here, whether or not the
        // reply carried a player block.
        MissionsChanged?.Invoke();
    }

    /// <summary>
    /// Certificate-bearing editions need the serial of the card being sold.
    /// Blocks when it is missing.
    /// </summary>
    static bool AddCertificateSerial(Dictionary<string, object> parameters, string state, int serial)
    {
        // Only states "i" and "rp" need a serial; any other state passes and leaves the parameters
        // untouched. state must not be null, since Equals is called on it.
        if (!state.Equals("i") && !state.Equals("rp"))
        {
            return true;
        }

        // -1 is the default serial in SellCard and SellCardToTarget and means no certificate was
        // picked. The popup is shown, and false stops the caller before any request is sent.
        if (serial == -1)
        {
            Popups.Instance.Show(T._("Wait"), state.Equals("i") ? T._("Select a certificate to sell with your Immortal Legacy Edition") : T._("Select a certificate to sell with your Rampage Edition"));
            return false;
        }

        parameters.Add("serial", serial);
        return true;
    }

    /// <summary>
    /// How many the server says went.
    /// </summary>
    static int SoldCount(Data data, int requested)
    {
        // Reads the count the same way as ApplySaleToCollection: a "sale" block without
        // nbSalesSuccessfull gives 0, which callers treat as a failed sale.
        if (data.Exist("sale") && data.Get("sale") != null)
        {
            Data saleData = data.GetData("sale");
            return saleData.Exist("nbSalesSuccessfull") ? saleData.Get<int>("nbSalesSuccessfull") : 0;
        }

        // Without a sale block the whole request is taken as put on sale
        return requested;
    }

    /// <summary>
    /// Checks run in order: matchmaking queue, then lot and negotiation options, then the
    /// certificate serial. Any refusal returns before a request is sent, without a popup from the
    /// queue check here.
    /// </summary>
    public static void SellCard(Card card, int level, string state, int quantity, long price, Action onSaleDone, int serial = -1, bool asLot = false, bool negotiable = false)
    {
        if (MatchmakingMng.RefuseIfInQueue())
            return;

        string call = "market.sell";
        // Price 0 is sent for a negotiable sale only while negotiation is open. Otherwise the
        // given price goes out and AddLotOptions also leaves "negotiable" out, so the listing goes
        // up as a plain sale. Example: price 500 with negotiable true while negotiation is closed
        // sends 500.
        Dictionary<string, object> parameters = new Dictionary<string, object>(){
            {"id", card.ID},
            {"level", level},
            {"state", state},
            {"quantity", quantity},
            {"price", negotiable && NegotiationOpen ? 0 : price},
            {"type", "public"},
        };

        // Neither is sent unless asked.
        AddLotOptions(parameters, asLot, negotiable);

        if (!AddCertificateSerial(parameters, state, serial))
            return;

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    // The refusal text comes from SellErrorText, so an empty server message still
                    // gets a reason.
                    Popups.Instance.Show(T._("Error"), SellErrorText(errors.Errors[0]));
                }
                else
                {
                    // "Didn't fail" and "did it offer any" are not the same, and
                    // only the second one says the card went to sale.
                    int sold = SoldCount(data, quantity);
                    // A reply with no errors but zero copies offered shows the generic failure,
                    // and nothing below runs, onSaleDone included.
                    if (sold <= 0)
                    {
                        Popups.Instance.Show(T._("Error"), T._("Your card could not be put on sale."));
                        return;
                    }

                    ApplySaleToPlayer(data);
                    // The requested quantity is passed on; ApplySaleToCollection reads the reply
                    // itself to settle how many copies actually leave.
                    ApplySaleToCollection(data, card, level, state, quantity);
                    // A lot is one listing however many copies it holds, so it adds 1; otherwise
                    // each copy sold is its own listing. Example: 4 copies with the server
                    // reporting 4 adds 4, and the same 4 as a lot adds 1.
                    AdjustSalesCounts(asLot ? 1 : sold, 0);

                    if (onSaleDone != null)
                        onSaleDone();
                }
            }
        ));
    }

    /// <summary>
    /// Same flow as SellCard for a listing addressed to the player named target: type "private"
    /// with recipientName, never negotiable, and the price always sent as given.
    /// </summary>
    public static void SellCardToTarget(Card card, int level, string state, int quantity, long price, string target, Action onPrivateSaleDone, int serial = -1, bool asLot = false)
    {
        if (MatchmakingMng.RefuseIfInQueue())
            return;

        string call = "market.sell";
        Dictionary<string, object> parameters = new Dictionary<string, object>(){
            {"id", card.ID},
            {"level", level},
            {"state", state},
            {"quantity", quantity},
            {"price", price},
            {"type", "private"},
            {"recipientName", target}
        };

        AddLotOptions(parameters, asLot, false);

        if (!AddCertificateSerial(parameters, state, serial))
            return;

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), SellErrorText(errors.Errors[0]));
                }
                else
                {
                    int sold = SoldCount(data, quantity);
                    if (sold <= 0)
                    {
                        Popups.Instance.Show(T._("Error"), T._("Your card could not be put on sale."));
                        return;
                    }

                    ApplySaleToPlayer(data);
                    ApplySaleToCollection(data, card, level, state, quantity);
                    // This listing counts toward the seller's current sales, not the private-sales
                    // count.
                    AdjustSalesCounts(asLot ? 1 : sold, 0);

                    if (onPrivateSaleDone != null)
                        onPrivateSaleDone();
                }
            }
        ));
    }

    /// <summary>
    /// Adds the lot and negotiation options, each only where it was asked for and
    /// only once the server has said it offers them.
    /// </summary>
    static void AddLotOptions(Dictionary<string, object> parameters, bool asLot, bool negotiable)
    {
        // Each key is added at most once per call. Calling this twice on one dictionary would
        // throw on the duplicate key, as Dictionary.Add does.
        if (asLot && LotsOpen)
        {
            parameters.Add("asLot", true);
        }

        if (negotiable && NegotiationOpen)
        {
            parameters.Add("negotiable", true);
        }
    }

    /// <summary>
    /// A refused sale wants to say what stopped it rather than say nothing.
    /// </summary>
    static string SellErrorText(Error e)
    {
        // The server's own message wins; codes 4 to 7 supply text only when that message is empty,
        // and any other code gets the generic line.
        if (!string.IsNullOrEmpty(e.Message))
        {
            return e.Message;
        }

        switch (e.ErrorCode)
        {
            case 4: return T._("To negotiate, every buyer must be able to write to you: open your private messages to everyone.");
            // The limit named here comes from MaxLotCopies, so changing that constant changes this
            // text too.
            case 5: return T._("A lot holds {0} copies at most.", BradaRio.GetCleanNumber(MaxLotCopies));
            case 6: return T._("Numbered copies are sold one by one.");
            case 7: return T._("Lots are not open yet.");
            default: return T._("Your card could not be put on sale.");
        }
    }

    /// <summary>
    /// Opens the negotiation for a listing and shows the message the server
    /// returns for it.
    /// </summary>
    public static void Negotiate(MarketOffer mO)
    {
        // There is no callback and no failure lambda. On success the reply's "message" block, if
        // present, opens as a new-message popup; without one nothing is shown.
        string call = "market.negotiate";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "id", mO.OfferID }
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Negotiate"), errors.Errors[0].Message);
                    return;
                }

                Data message = data != null && data.Exist("message") && data.Get("message") != null
                    ? data.GetData("message") : null;
                if (message != null)
                {
                    OpenNegotiationMessage(message);
                }
            }));
    }

    /// <summary>
    /// A refused negotiation wants to say what stopped it rather than say nothing.
    /// </summary>
    static void ShowNegotiationError(ErrorsData errors)
    {
        // Only the first error is read; callers call this only after HasErrors has returned true.
        string message = errors.Errors[0].Message;
        Popups.Instance.Show(
            T._("Negotiate"),
            string.IsNullOrEmpty(message) ? T._("That did not go through.") : message);
    }

    /// <summary>
    /// One negotiation step. A refusal is shown to the player; <paramref name="onRefused"/>
    /// is called on a refusal or a failed request.
    /// </summary>
    static void NegotiationCall(string call, Dictionary<string, object> parameters, Action<Data> onDone, Action onRefused)
    {
        // Shared by MakeOffer, CounterOffer, AcceptOffer and DeclineOffer. onDone gets the reply
        // data on success. onRefused runs after the error popup, or on its own with no popup when
        // the request fails without a reply.
        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    ShowNegotiationError(errors);
                    onRefused?.Invoke();
                }
                else
                {
                    onDone?.Invoke(data);
                }
            },
            (string _) => { onRefused?.Invoke(); }));
    }

    static void AddNote(Dictionary<string, object> parameters, string note)
    {
        // Null, empty or whitespace-only notes are left out entirely; the rest are trimmed, so "
        // hi " is sent as "hi".
        if (!string.IsNullOrWhiteSpace(note))
        {
            parameters.Add("note", note.Trim());
        }
    }

    /// <summary>
    /// Opens, from the buyer's side, a new negotiation on a negotiable listing.
    /// </summary>
    public static void MakeOffer(MarketOffer mO, long price, string note, Action<long> onSent, Action onRefused = null)
    {
        // Keyed by the listing's OfferID, while the later steps each take the offerId of a round.
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "id", mO.OfferID },
            { "price", price },
        };
        AddNote(parameters, note);

        NegotiationCall("market.makeOffer", parameters, (Data data) =>
        {
            // A reply without conversationId gives 0, which onSent receives like any other id.
            long conversationId = data != null && !data.IsNull() && data.Exist("conversationId") && data.Get("conversationId") != null
                ? data.Get<long>("conversationId") : 0;
            onSent?.Invoke(conversationId);
        }, onRefused);
    }

    /// <summary>
    /// Answers a round with another price.
    /// </summary>
    public static void CounterOffer(int offerId, long price, bool lastPrice, string note, Action onSent, Action onRefused = null)
    {
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "offerId", offerId },
            { "price", price },
        };

        // Sent only when true.
        if (lastPrice)
        {
            // A false lastPrice sends no field at all, not a false value.
            parameters.Add("lastPrice", true);
        }

        AddNote(parameters, note);

        // The reply body is discarded; onSent gets no data.
        NegotiationCall("market.counterOffer", parameters, (Data _) => { onSent?.Invoke(); }, onRefused);
    }

    /// <summary>
    /// Takes the other party's price.
    /// </summary>
    public static void AcceptOffer(int offerId, Action<bool> onAccepted, Action onRefused = null)
    {
        string call = "market.acceptOffer";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "offerId", offerId }
        };

        NegotiationCall(call, parameters, (Data data) =>
        {
            // bought is true only when the reply carries a non-null "bought" that is true;
            // anything else reads as false.
            bool bought = data != null && !data.IsNull() && data.Exist("bought") && data.Get("bought") != null
                && data.Get<bool>("bought");

            // The player is reloaded after the deal.
            if (PlayerMng.Instance != null)
            {
                // The player is reloaded whether or not bought is true, and this is started before
                // onAccepted runs.
                PlayerMng.Instance.LoadPlayer(null, null, false);
            }

            onAccepted?.Invoke(bought);
        }, onRefused);
    }

    /// <summary>
    /// Turns a round away, ending the negotiation.
    /// </summary>
    public static void DeclineOffer(int offerId, Action onDeclined, Action onRefused = null)
    {
        string call = "market.declineOffer";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "offerId", offerId }
        };

        // Success calls onDeclined with no data; a refusal goes through onRefused like the other
        // steps.
        NegotiationCall(call, parameters, (Data _) => { onDeclined?.Invoke(); }, onRefused);
    }

    /// <summary>
    /// One negotiation, or null when it is gone or the request failed.
    /// </summary>
    public static void GetNegotiation(long conversationId, Action<MarketNegotiation> onLoaded)
    {
        string call = "market.negotiation";
        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "conversationId", conversationId }
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                // An error reply and a missing "negotiation" block both give null, like a failed
                // request, so a negotiation that is gone and a failed load look the same to the
                // caller.
                bool ok = errors == null || !errors.HasErrors();
                Data fields = ok && data != null && !data.IsNull() && data.Exist("negotiation") && data.Get("negotiation") != null
                    ? data.GetData("negotiation") : null;

                onLoaded?.Invoke(fields != null ? new MarketNegotiation(fields) : null);
            },
            (string _) => { onLoaded?.Invoke(null); }));
    }

    /// <summary>
    /// Every open negotiation, on either side.
    /// </summary>
    public static void GetNegotiations(Action<List<MarketNegotiation>> onLoaded)
    {
        string call = "market.negotiations";

        API.DoSingleApiCall(new APICall(call, new Dictionary<string, object>(),
            (Data data, ErrorsData errors) =>
            {
                // The caller always gets a list, never null: it is empty after an error, a failed
                // request or a missing list.
                List<MarketNegotiation> negotiations = new List<MarketNegotiation>();

                bool ok = errors == null || !errors.HasErrors();
                // The "as" cast turns a "negotiations" value of any other type into null, which
                // gives an empty list instead of an exception.
                List<object> rows = ok && data != null && !data.IsNull() && data.Exist("negotiations")
                    ? data.Get("negotiations") as List<object> : null;

                if (rows != null)
                {
                    foreach (object row in rows)
                    {
                        negotiations.Add(new MarketNegotiation(new Data(row)));
                    }
                }

                onLoaded?.Invoke(negotiations);
            },
            (string _) => { onLoaded?.Invoke(new List<MarketNegotiation>()); }));
    }

    public static void OpenNegotiationMessage(Data message)
    {
        // Missing fields become null and are passed on as they are; the first argument to
        // ShowNewMessage is always null here.
        string from = message.Exist("recipientName") ? message.Get<string>("recipientName") : null;
        string title = message.Exist("title") ? message.Get<string>("title") : null;
        string body = message.Exist("body") ? message.Get<string>("body") : null;

        PopupsMng.Instance.ShowNewMessage(null, from, title, body);
    }

    /// <summary>
    /// One player row from GetCedeCandidates; missing fields default to ID 0, an empty Name and
    /// HasNegotiated false.
    /// </summary>
    public class CedeCandidate
    {
        public int ID;
        public string Name;
        /// <summary>
        /// Whether the server marks this player as having negotiated.
        /// </summary>
        public bool HasNegotiated;
    }

    /// <summary>
    /// null means an error reply or a failed request, while an empty list means the reply held no
    /// "players" list or an empty one.
    /// </summary>
    public static void GetCedeCandidates(MarketOffer mO, Action<List<CedeCandidate>> onLoaded)
    {
        string call = "market.cedeCandidates";

        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "id", mO.OfferID }
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                    onLoaded?.Invoke(null);
                    return;
                }

                List<object> players = data != null ? data.Get<List<object>>("players") : null;
                List<CedeCandidate> candidates = new List<CedeCandidate>();
                if (players != null)
                {
                    foreach (object row in players)
                    {
                        Data fields = new Data(row);
                        candidates.Add(new CedeCandidate
                        {
                            ID = fields.Exist("id") ? fields.Get<int>("id") : 0,
                            Name = fields.Exist("name") ? fields.Get<string>("name") : "",
                            HasNegotiated = fields.Exist("hasNegotiated") && fields.Get<bool>("hasNegotiated"),
                        });
                    }
                }

                onLoaded?.Invoke(candidates);
            },
            (string _) => { onLoaded?.Invoke(null); }));
    }

    /// <summary>
    /// Hands the sale over to another player at the given price.
    /// </summary>
    public static void CedeSale(MarketOffer mO, string recipientName, long price, Action onCeded)
    {
        // price is sent as given. onCeded runs only on success; an error shows a popup, and a
        // failed request calls nothing.
        string call = "market.cedeSale";

        Dictionary<string, object> parameters = new Dictionary<string, object>()
        {
            { "id", mO.OfferID },
            { "recipientName", recipientName },
            { "price", price },
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                }
                else
                {
                    onCeded?.Invoke();
                }
            }));
    }

    /// <summary>
    /// Sells with type "kate". No price, serial check or lot options are sent, and the cached sale
    /// counts are not changed here.
    /// </summary>
    public static void SellCardToBank(Card card, int level, string state, int quantity, Action onBankSaleDone)
    {
        if (MatchmakingMng.RefuseIfInQueue())
            return;

        string call = "market.sell";
        Dictionary<string, object> parameters = new Dictionary<string, object>(){
            {"id", card.ID},
            {"level", level},
            {"state", state},
            {"quantity", quantity},
            {"type", "kate"}
        };

        API.DoSingleApiCall(new APICall(call, parameters,
            (Data data, ErrorsData errors) =>
            {
                if (errors != null && errors.HasErrors())
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                }
                else
                {
                    // The increase is taken from the player before and after the reply.
                    long before = PlayerMng.Instance.Player.Clintz;
                    // Clintz must be read before ApplySaleToPlayer replaces the player; read
                    // afterwards, before would equal after. Example: 1000 before and 1250 after
                    // pass 1000 and 1250 to ShowClintzIncreaseIfShown. With no player block in the
                    // reply, both reads match.
                    ApplySaleToPlayer(data);
                    long after = PlayerMng.Instance.Player.Clintz;

                    Views.Social.ShowClintzIncreaseIfShown(before, after);

                    // quantity is the requested count, so a reply with neither a
                    // collectionCharacter block nor a sale block removes every requested copy.
                    ApplySaleToCollection(data, card, level, state, quantity);

                    if (onBankSaleDone != null)
                        onBankSaleDone();
                }

            }
            )
        );
    }
}
