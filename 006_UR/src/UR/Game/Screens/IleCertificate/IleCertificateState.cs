using System;

namespace UR.Game.Screens.IleCertificate
{
  public interface IIleCertificateHost
  {
    void PlaySfx(string name);
    /* loads the card's picture; done runs once it is there */
    void LoadCard(Card card, Action done);
  }

  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum IleCertificateChange
  {
    /// <summary>
    /// Reset clears, Opened shows, Card fills, Closing leaves.
    /// </summary>
    None = 0,
    Reset = 1 << 0,
    Opened = 1 << 1,
    Card = 1 << 2,
    Closing = 1 << 3
  }
}
