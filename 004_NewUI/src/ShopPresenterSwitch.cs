namespace NewUI
{
    /// <summary>
    /// Turns the shop's presenter path on or off. While on (and on a touch layout), ShopView renders
    /// through ShopPresenter and its form-factor compositions; while off it builds its own tree.
    /// </summary>
    public static class ShopPresenterSwitch
    {
        public static bool Enabled { get; set; } = true;
    }
}
