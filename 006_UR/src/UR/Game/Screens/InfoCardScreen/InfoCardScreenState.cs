/*
 * Declares the info card screen's server and sound calls, the host's showing flag, and the change
 * mask its view reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.InfoCardScreen
{
  public interface IInfoCardData
  {
    /* server: CharacterInformations + skills */
    void LoadCardData(Card c, Action done);
    void GetShowcase(Action<List<ShowcaseItem>> done);
    /* host-owned sound */
    void PlaySfx(string name);
  }

  public interface IInfoCardHost
  {
    bool Showing { get; }
  }

  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum InfoCardChange
  {
    None = 0,
    /// <summary>
    /// The bits combine, so Opened plus CardLoaded is 1 | 2 = 3.
    /// </summary>
    Opened = 1 << 0,
    CardLoaded = 1 << 1,
    Level = 1 << 2,
    Tabs = 1 << 3,
    Body = 1 << 4,
    ScrollTop = 1 << 5
  }
}
