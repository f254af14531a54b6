using System;

namespace UR.Game.Screens.Intro
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum IntroChange
  {
    /// <summary>
    /// Mounted, then Frame updates, then Finished.
    /// </summary>
    None = 0,
    Mounted = 1 << 0,
    Frame = 1 << 1,
    Finished = 1 << 2
  }

  /* ------------------------------------------------------------------ *
   * What the intro needs from its host: the skip flag already resolved *
   * against the player's setting, the deferred lambda, and the touch   *
   * surface.                                                           *
   * ------------------------------------------------------------------ */
  public interface IIntroHost
  {
    /* the player's skip-intro setting */
    bool SkipIntro { get; }
    void ScreenView();
    /* mounts the video; false is the intro's whole failure contract */
    bool TryMount();
    void After(float seconds, Action then);
    void LogNoDocument();
    /* Time.time */
    float Now { get; }
    /* the skip key is only observed while the intro runs */
    void RegisterSkipKey();
    void UnregisterSkipKey();
  }
}
