using System;

namespace UR.Game.Screens.Shop {
    // The service raises Completed per purchase with the product id and
    // whether it succeeded.
    public interface IShopPurchaseService {
        /// <summary>
        /// The return value only says whether the purchase started; the outcome arrives later
        /// through Completed.
        /// </summary>
        bool Buy(string productId);
        event Action<string, bool> Completed;
    }
}
