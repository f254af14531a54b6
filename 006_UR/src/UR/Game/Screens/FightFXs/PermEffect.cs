namespace UR.Game.Screens.FightFXs
{
  /// <summary>
  /// The permanent effects a card can carry in a fight.
  /// </summary>
  public enum PermEffect
  {
    /// <summary>
    /// Each value is one permanent effect kind; a card may carry several.
    /// </summary>
    Poison,
    Heal,
    Consume,
    Dope,
  }
}
