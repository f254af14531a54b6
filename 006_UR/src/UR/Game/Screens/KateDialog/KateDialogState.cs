using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace UR.Game.Screens.KateDialog
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum KateChange
  {
    /// <summary>
    /// Flags: Typing and Scroll change without a transcript rebuild.
    /// </summary>
    None = 0,
    Call = 1 << 0,
    ChatOpened = 1 << 1,
    Transcript = 1 << 2,
    Typing = 1 << 3,
    Answer = 1 << 4,
    Scroll = 1 << 5,
    Closing = 1 << 6,
    Hidden = 1 << 7
  }

  /* ------------------------------------------------------------------ *
   * The kind of tap the host records.                                  *
   * ------------------------------------------------------------------ */
  public enum KateTap
  {
    /// <summary>
    /// The two taps the host records for analytics.
    /// </summary>
    Skip,
    Next
  }

  /* ------------------------------------------------------------------ *
   * What the modal needs from its host: the player's identity, the     *
   * yearly recap, and the side effects with no home inside the dialog  *
   * itself.                                                            *
   * ------------------------------------------------------------------ */
  public interface IKateDialogHost
  {
    string PlayerName { get; }
    string PlayerPictureUrl { get; }
    long PlayerId { get; }
    /* the whole year's recap messages */
    void FetchYearlyRecap(Action<List<KateMessage>> done);
    /// <summary>
    /// Category is passed as an int, not as an enum.
    /// </summary>
    void SetPassTaskCategoryForTransition(int category);
    void PlaySfx(string name);
    void Tap(KateTap tap);
    /* once the recap is dismissed */
    void MarkYearlyRecapSeen();
    /* exactly UnityEngine.Random.Range */
    int Random(int maxExclusive);
    void After(float seconds, Action then);
    /// <summary>
    /// Guard SetHomeHighlight with this.
    /// </summary>
    bool HomeAvailable { get; }
    void SetHomeHighlight(int highlight);
    void ShowMicrochip();
  }
}
