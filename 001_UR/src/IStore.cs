/*
 * Contract for in-app purchasing on Unity IAP: initialization, the product list, consumable and
 * bundle purchases in a given currency, restore, and pending-purchase confirmation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Purchasing;

#nullable disable
public interface IStore
{
  /// <summary>
  /// Success pairs the game's AcuteProduct with the Unity IAP Product; failure carries two strings.
  /// </summary>
  event Action<AcuteProduct, Product> OnProductPurchasedSuccess;

  event Action<string, string> OnProductPurchasedFailed;

  void InitializePurchasing();

  bool IsInitialized();

  List<AcuteProduct> GetProducts();

  ShopBundle CurrentBundlePurchased { get; set; }

  bool IsPurchasingBundle { get; }

  void BuyConsumable(string id);

  void BuyConsumable(AcuteProduct product, string currency);

  void BuyBundle(ShopBundle bundle, string currency);

  void RestorePurchases();

  void ConfirmPendingPurchase(Product product);

  bool WasInitiatedThisSession(Product product);
}
