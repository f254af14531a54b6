using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Faq
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum FaqChange
  {
    /// <summary>
    /// Flags: Results and Question update without a full list reload.
    /// </summary>
    None = 0,
    Loading = 1 << 0,
    Error = 1 << 1,
    List = 1 << 2,
    Results = 1 << 3,
    Question = 1 << 4
  }

  /// <summary>
  /// Section heads a group, Question opens an answer, Link opens a page, Empty is a blank row.
  /// </summary>
  public enum FaqEntryKind
  {
    Section,
    Question,
    Link,
    Empty
  }

  /* ------------------------------------------------------------------ *
   * Server and host-owned services.                                    *
   * ------------------------------------------------------------------ */
  public interface IFaqData
  {
    /* one fetch of the FAQ content, the question index derived from it */
    void LoadCatalogue(Action done, Action<string> error);
    /// <summary>
    /// Valid only after LoadCatalogue has run done.
    /// </summary>
    IEnumerable<FaqQuestion> Questions { get; }
    IEnumerable<FaqSection> Sections { get; }
    FaqQuestion GetQuestion(int id);
    /* a content link inside an answer */
    void OpenUrl(string url);
    /* a site page; the localized URL is the host's concern */
    void OpenWebPage(string path);
  }
}
