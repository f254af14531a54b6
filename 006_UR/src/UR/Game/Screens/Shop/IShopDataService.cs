/*
 * Loads the shop catalogue asynchronously and hands it to a callback instead of returning it.
 */
using System;

namespace UR.Game.Screens.Shop {
    public interface IShopDataService {
        void Load(Action<ShopData> done);
    }
}
