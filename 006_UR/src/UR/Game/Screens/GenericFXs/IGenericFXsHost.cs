namespace UR.Game.Screens.GenericFXs
{
  /* ------------------------------------------------------------------ *
   * Host-owned services. The player's level resolves against the host's *
   * own config; the sfx behind the stinger stays in the host, like in  *
   * every other modal.                                                 *
   * ------------------------------------------------------------------ */
  public interface IGenericFXsHost
  {
    /// <summary>
    /// The stinger's sound is played by the host.
    /// </summary>
    void PlaySfx(string name);
    /* the fight FX's number formatter */
    string DisplayedLevel(int level);
  }
}
