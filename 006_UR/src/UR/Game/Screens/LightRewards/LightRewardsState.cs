namespace UR.Game.Screens.LightRewards
{
  public enum LightRewardKind
  {
    /// <summary>
    /// Card and Sticker each have their own view; Other covers every remaining kind.
    /// </summary>
    Card,
    Sticker,
    Other
  }

  /* ------------------------------------------------------------------ *
   * The screen hides whatever other screens tied into the reward      *
   * show. The host answers these from the real fight/card zoom state, *
   * so the light modal never queries those singleton systems directly. *
   * ------------------------------------------------------------------ */
  public interface ILightRewardsHost
  {
    /// <summary>
    /// Called before the reward shows so nothing overlays it.
    /// </summary>
    void CloseBattleZoom();
    void HideInfoCard();
    bool HasSticker(int id);
    void LogView();
  }
}
