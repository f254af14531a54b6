/*
 * Pairs a ShopPackInfo composition (Kind, Mount) with a host exposing MountSheet.
 */
using UR.Game.Screens;

public interface IShopPackInfoViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IShopPackInfoViewCompositionHost
{
    void MountSheet();
}
