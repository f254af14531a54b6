/*
 * Sends shop requests to the game server and turns the replies into model objects for the UI. The
 * requests cover packs, gauges, daily market and legendary offers, and purchases. Each request
 * wraps its reply handler in an APICall and runs it with API.DoSingleApiCall. Every handler checks
 * errors first: it shows the first error's message (or a coded message) and returns without
 * calling the success callback; only the purchase methods also call a failure callback. The list
 * of already bought legendary ids is shared state: LoadLegendaryOffers replaces it and
 * BuyLegendaryOffer appends to it, so the load must run before any buy. Static events tell
 * listeners about pack, money and credit changes, and instance events report a stale shop and
 * credit purchase results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;

public class ShopMng : MonoBehaviour
{
    /// <summary>
    /// Holds the most recently constructed ShopMng, assigned in the constructor.
    /// </summary>
    public static ShopMng Instance;
    /// <summary>
    /// Static, so listeners subscribe without an instance; it is raised only through
    /// RaisePacksChanged.
    /// </summary>
    public static event Action PacksChanged;
    /// <summary>
    /// Raised once the player reload that follows a validated bundle purchase completes.
    /// </summary>
    public static event Action MoneyChanged;
    /// <summary>
    /// Carries the credit amount from a validated credit purchase, raised only when that amount is
    /// positive.
    /// </summary>
    public static event Action<long> CreditsIncreased;

    public string SteamCurrency
    {
        get { return steamCurrency; }
    }

    private string steamCurrency = "";

    /// <summary>
    /// Stays null until LoadLegendaryOffers assigns a list, and BuyLegendaryOffer calls Add on it,
    /// so a load has to come before any legendary purchase.
    /// </summary>
    private List<int> alreadyBoughtLDs;
    public List<int> AlreadyBoughtLDs
    {
        get { return alreadyBoughtLDs; }
        set { alreadyBoughtLDs = value; }
    }
    /// <summary>
    /// Raised when a pack purchase fails with PURCHASE_PACK_UNAVAILABLE, letting listeners reload
    /// the shop instead of showing a popup.
    /// </summary>
    public event Action ShopStale;
    /// <summary>
    /// Receives the store product id (null when no product was given) and whether the credit
    /// purchase succeeded.
    /// </summary>
    public event Action<string, bool> CreditsPurchaseResult;

    public ShopMng()
    {
        Instance = this;
    }

    protected void Start()
    {
    }

    public void InitPurchaseManager()
    {
    }


    /// <summary>
    /// Compared against the first error's ErrorCode in BuyPack: 2 raises ShopStale, 5 shows a
    /// generic retry popup, and any other code shows the server's message.
    /// </summary>
    public const int PURCHASE_PACK_UNAVAILABLE = 2;
    public const int PURCHASE_PACK_FAILED = 5;
    /// <summary>
    /// Task id passed to ClintCityPassMng.GetTask to decide whether lottery data is kept.
    /// </summary>
    private const int LotteryPassTaskID = 16;

    /// <summary>
    /// True only when the pass manager exists, the task exists and it is done; in every other case
    /// LoadCardsPacks and BuyPack drop the lottery to null.
    /// </summary>
    private static bool LotteryOpen()
    {
        var lotPass = ClintCityPassMng.Instance != null ? ClintCityPassMng.Instance.GetTask(LotteryPassTaskID) : null;
        return lotPass != null && lotPass.IsDone;
    }

    public static void RaisePacksChanged()
    {
        PacksChanged?.Invoke();
    }

    /// <summary>
    /// The callback gets the packs, the optional gauges, the bundles and the lottery; its last
    /// argument is always null.
    /// </summary>
    public void LoadCardsPacks(Action<List<CardsPack>, PromoGauge, SkinGauge, List<ShopBundle>, ImmortalLottery, List<AcuteProduct>> cb)
    {
        var call = new APICall("shop.packs", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            var packs = new List<CardsPack>();
            // The "packs" and "shopBundles" lists are read without an existence check, while the
            // gauges and the lottery are optional and stay null when missing or null.
            foreach (var packData in data.Get("packs") as List<object>)
            {
                var pack = new CardsPack(new Data(packData));
                packs.Add(pack);
            }

            PromoGauge promoGauge = null;
            if (data.Exist("promoGauge") && data.Get("promoGauge") != null)
            {
                promoGauge = new PromoGauge(data.GetData("promoGauge"));
            }

            SkinGauge skinGauge = null;
            if (data.Exist("skinGauge") && data.Get("skinGauge") != null)
            {
                skinGauge = new SkinGauge(data.GetData("skinGauge"));
            }

            var shopBundles = new List<ShopBundle>();
            foreach (var bundle in data.Get("shopBundles") as List<object>)
                shopBundles.Add(new ShopBundle(new Data(bundle)));

            ImmortalLottery lottery = null;
            if (data.Exist("ileLottery") && data.Get("ileLottery") != null)
            {
                lottery = new ImmortalLottery(data.GetData("ileLottery"));
                // A lottery the server did send is still discarded while the pass task is not
                // done.
                if (!LotteryOpen()) lottery = null;
            }

            if (cb != null)
            {
                // Descending order on a bool puts starter packs first, and LINQ's stable sort
                // keeps server order inside each group: [A(no), B(starter), C(no)] becomes [B, A,
                // C].
                cb(packs.OrderByDescending(x => x.IsStarter).ToList(), promoGauge, skinGauge, shopBundles, lottery, null);
            }
        });
        API.DoSingleApiCall(call);

    }
    public void HasPromoGauge(GameObject caller, Action<bool> cb)
    {
        var call = new APICall("shop.hasPromoGauge", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }
            // GameObject's overloaded == also treats a destroyed caller as null, so the answer is
            // dropped once the requesting object is gone.
            if (caller != null && cb != null)
            {
                cb(data.Get<bool>("hasPromoGauge"));
            }
        });
        API.DoSingleApiCall(call);
    }

    /// <summary>
    /// Passes the raw "rewards" value through unparsed, with the refreshed promo gauge or null.
    /// </summary>
    public void OpenPromoGaugeReward(Action<object, PromoGauge> cb)
    {
        var call = new APICall("shop.purchasePromo", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            PromoGauge promoGauge = null;
            if (data.Exist("promoGauge") && data.Get("promoGauge") != null)
            {
                promoGauge = new PromoGauge(data.GetData("promoGauge"));
            }

            if (cb != null)
            {
                cb(data.Get("rewards"), promoGauge);
            }
        });
        API.DoSingleApiCall(call);
    }

    /// <summary>
    /// Same shape as OpenPromoGaugeReward, but for the skin gauge request.
    /// </summary>
    public void OpenChromafluxReward(Action<object, SkinGauge> cb)
    {
        var call = new APICall("shop.purchaseSkinGauge", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            SkinGauge skinGauge = null;
            if (data.Exist("skinGauge") && data.Get("skinGauge") != null)
            {
                skinGauge = new SkinGauge(data.GetData("skinGauge"));
            }

            if (cb != null)
            {
                cb(data.Get("rewards"), skinGauge);
            }
        });
        API.DoSingleApiCall(call);
    }

    public void LoadMarketOffers(Action<List<MarketOffer>> cb)
    {
        var call = new APICall("market.dailyShopSales", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            var offers = new List<MarketOffer>();

            // A missing or null "sales" list yields an empty list, and the callback still runs.
            if (data.Exist("sales") && data.Get("sales") != null)
            {
                foreach (var offerData in data.Get("sales") as List<object>)
                {
                    var offerObject = new Data(offerData);
                    var charObject = offerObject.GetData("character");
                    // Without a "character" object the id falls back to 0 for the collection
                    // lookup.
                    var charId = charObject != null ? charObject.Get<int>("id") : 0;
                    // Reuses the collection's existing Card instance when the id is known, so
                    // offers share state with the collection; otherwise it builds a separate Card
                    // from the character data.
                    var card = CardsDB.Instance.CollectionCards.ContainsKey(charId)
                        ? CardsDB.Instance.CollectionCards[charId]
                        : new Card(charObject);
                    offers.Add(new MarketOffer(offerObject, card));
                }
            }

            if (cb != null)
            {
                cb(offers);
            }
        });
        API.DoSingleApiCall(call);
    }

    public void LoadLegendaryOffers(Action<List<LegendaryOfferCard>> cb)
    {
        var call = new APICall("shop.dailyLds", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                return;
            }

            var offers = new List<LegendaryOfferCard>();

            if (data.Exist("characters") && data.Get("characters") != null)
            {
                foreach (var cardObject in data.Get("characters") as List<object>)
                {
                    offers.Add(new LegendaryOfferCard(new Data(cardObject)));
                }
            }

            // Replaced on every load, not merged, so the server's list is the only source after
            // each refresh.
            AlreadyBoughtLDs = new List<int>();

            if (data.Exist("alreadyBoughtIDs") && data.Get("alreadyBoughtIDs") != null)
            {
                foreach (var idObject in data.Get("alreadyBoughtIDs") as List<object>)
                {
                    // Convert.ToInt32 accepts whatever boxed numeric type the parsed data holds.
                    AlreadyBoughtLDs.Add(Convert.ToInt32(idObject));
                }
            }

            if (cb != null)
            {
                cb(offers);
            }
        });
        API.DoSingleApiCall(call);
    }

    public void BuyLegendaryOffer(int id, Action<List<Reward>> cb, Action failedCb)
    {
        var methodName = "shop.purchaseDailyLd";
        var args = new Dictionary<string, object>
        {
            { "id", id },
        };

        var call = new APICall(methodName, args, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                if (failedCb != null)
                {
                    failedCb();
                }
                return;
            }

            // Records the id before the rewards are parsed; this needs the list created by an
            // earlier LoadLegendaryOffers.
            AlreadyBoughtLDs.Add(id);

            var rewards = new List<Reward>();
            if (data.Exist("rewards") && data.Get("rewards") != null)
            {
                foreach (var rewardObject in data.Get("rewards") as List<object>)
                {
                    rewards.Add(new Reward(new Data(rewardObject)));
                    // The bought card joins the collection as a market purchase's does (AddOwned).
                    var won = rewards[rewards.Count - 1].Card;
                    // Relies on every rewarded card's ID being a key of CollectionCards.
                    if (won != null) CardsDB.Instance.CollectionCards[won.ID].CollectionData.AddOwned(won.Level, won.State, 1);
                }
            }

            if (data.Exist("player") && data.Get("player") != null)
            {
                PlayerMng.Instance.UpdatePlayer(data.GetData("player"));
            }

            if (cb != null)
            {
                cb(rewards);
            }
        });
        API.DoSingleApiCall(call);
    }

    public void LoadCreditsOffers(Action<List<AcuteProduct>> cb)
    {
        var offers = new List<AcuteProduct>();

        if (cb != null)
        {
            cb(offers);
        }
    }

    /// <summary>
    /// When selectedClans is null, clanIds stays null and is sent as a null "selectedClanIDs".
    /// </summary>
    public void BuyPack(CardsPack pack, int amount, List<Clan> selectedClans = null, Action<PromoGauge, SkinGauge, ImmortalLottery> cb = null, Action failedCb = null)
    {
        List<int> clanIds = null;
        if (selectedClans != null)
        {
            clanIds = new List<int>();
            foreach (var clan in selectedClans)
            {
                clanIds.Add(clan.ID);
            }
        }
        var methodName = "shop.purchasePack";
        var args = new Dictionary<string, object>
        {
            { "id", pack.ID },
            { "selectedClanIDs", clanIds },
            { "amount", amount }
        };

        var call = new APICall(methodName, args, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                // Only the first error decides the response; failedCb runs in all three branches.
                var code = errors.Errors[0].ErrorCode;
                if (code == ShopMng.PURCHASE_PACK_UNAVAILABLE)
                {
                    ShopStale?.Invoke();
                }
                else if (code == ShopMng.PURCHASE_PACK_FAILED)
                {
                    Popups.Instance.Show(T._("Error"), T._("The purchase could not be completed, please try again."));
                }
                else
                {
                    Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
                }
                if (failedCb != null)
                {
                    failedCb();
                }
                return;
            }

            // Logged only on success, with spent = cost × amount: a 100-credit pack bought 3 times
            // logs 300.
            FirebaseMng.Instance.LogEvent("spend_credits", new Dictionary<string, object> {
                { "type",      "pack"     },
                { "item_name", pack.Name  },
                { "quantity",  amount     },
                { "spent",     pack.Cost * amount }
            });

            if (data.Exist("player"))
            {
                PlayerMng.Instance.Player.SetData(data.GetData("player"));
            }

            var rewardsObject = new List<object>();
            // "rewards" holds one list per opened pack, flattened here: 2 packs of 5 cards give 10
            // entries.
            foreach (var packRewardsObject in data.Get("rewards") as List<object>)
            {
                foreach (var packRewardObject in packRewardsObject as List<object>)
                {
                    rewardsObject.Add(packRewardObject);
                    // The reveal counts the owned copies with the won cards in them, so each joins
                    // the collection as a market purchase's card does (AddOwned).
                    var won = new Reward(new Data(packRewardObject)).Card;
                    if (won != null) CardsDB.Instance.CollectionCards[won.ID].CollectionData.AddOwned(won.Level, won.State, 1);
                }
            }

            // Marked after the won cards are counted into the collection and before the reveal
            // opens.
            SettingsMng.Instance.MarkPackOpened();

            // The reveal opens before cb runs, so the callback acts with the rewards view already
            // shown.
            Views.Rewards.ShowRewards((object)rewardsObject, null, pack);

            PromoGauge promoGauge = null;
            if (data.Exist("promoGauge") && data.Get("promoGauge") != null)
            {
                promoGauge = new PromoGauge(data.GetData("promoGauge"));
            }

            SkinGauge skinGauge = null;
            if (data.Exist("skinGauge") && data.Get("skinGauge") != null)
            {
                skinGauge = new SkinGauge(data.GetData("skinGauge"));
            }

            ImmortalLottery lottery = null;
            if (data.Exist("ileLottery") && data.Get("ileLottery") != null)
            {
                lottery = new ImmortalLottery(data.GetData("ileLottery"));
                if (!LotteryOpen()) lottery = null;
            }

            if (cb != null)
            {
                cb(promoGauge, skinGauge, lottery);
            }
        });
        API.DoSingleApiCall(call);
    }

    private void OnPurchaseCreditsSuccess(AcuteProduct product, Product productUnity)
    {
        Debug.LogError("PLATFORM ISN'T SUPPORTED FOR IN APP PURCHASE");
    }

    /// <summary>
    /// Handles the server's reply to a credit purchase validation, with the store product it
    /// concerns.
    /// </summary>
    public void ValidatePurchaseSuccess(Data data, ErrorsData errors, Product product)
    {
        if (errors != null && errors.HasErrors())
        {
            // Listeners learn of the failure whether or not the popup is shown.
            CreditsPurchaseResult?.Invoke(product?.definition.id, false);
            // The popup is skipped only when IsSilentRecovery returns true for this product and
            // message.
            if (!IsSilentRecovery(product, errors.Errors[0].Message))
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }
            return;
        }

        long creditsAdded = 0;
        if (data.Exist("rewards") && data.Get("rewards") != null)
        {
            foreach (var rewardObject in data.Get("rewards") as List<object>)
            {
                var reward = new Reward(new Data(rewardObject));
                // Matched case-insensitively; with several credit rewards the last one overwrites,
                // it is not summed: 500 then 100 leaves 100.
                if (reward.Type.ToLowerInvariant().Equals("credits"))
                {
                    creditsAdded = reward.Value;
                }
            }
        }

        if (data.Exist("player"))
        {
            PlayerMng.Instance.Player.SetData(data.GetData("player"));
        }

        // Player data is set first, so listeners read the new balance.
        if (creditsAdded > 0)
        {
            CreditsIncreased?.Invoke(creditsAdded);
        }

        // Success is reported last, after the player update and the credits event.
        CreditsPurchaseResult?.Invoke(product?.definition.id, true);
    }

    /// <summary>
    /// Handles the reply to a bundle purchase validation; unlike credits, it raises no
    /// CreditsPurchaseResult.
    /// </summary>
    public void ValidateBundlePurchaseSuccess(Data data, ErrorsData errors, Product product)
    {
        if (errors != null && errors.HasErrors())
        {
            if (!IsSilentRecovery(product, errors.Errors[0].Message))
            {
                Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
            }
            return;
        }

        // Refresh player to pick up credit/resource changes, then notify money widgets
        PlayerMng.Instance.LoadPlayer(gameObject, () => MoneyChanged?.Invoke(), false);

        // The rewards appear at once and do not wait for the player reload to finish.
        if (data.Exist("rewards"))
        {
            Views.Rewards.ShowRewards(data.Get("rewards"), null, null);
        }
    }

    /// <summary>
    /// Handles a store-side failure of a credit purchase with a fixed support message instead of
    /// the store's error text.
    /// </summary>
    private void ValidatePurchaseFailed(string error, Product product)
    {
        if (IsSilentRecovery(product, error)) return;
        Popups.Instance.Show(T._("Error"), T._("An error occured while purchasing credits, please contact customer support if the payment processed"));
    }

    /// <summary>
    /// Same as ValidatePurchaseFailed, but the message names a bundle.
    /// </summary>
    private void ValidateBundlePurchaseFailed(string error, Product product)
    {
        if (IsSilentRecovery(product, error)) return;
        Popups.Instance.Show(T._("Error"), T._("An error occured while purchasing bundle, please contact customer support if the payment processed"));
    }

    private static bool IsSilentRecovery(Product product, string error)
    {
        return false;
    }
}
