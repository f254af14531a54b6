using System;

namespace UR.Game.Screens.News
{
    public interface INewsData
    {
        /// <summary>
        /// The number of items loaded so far.
        /// </summary>
        int Count { get; }
        /// <summary>
        /// Loads nb more items; the bool reports whether more remain after this page.
        /// </summary>
        void LoadMore(int nb, Action<bool> more);
        /// <summary>
        /// Check this in callbacks, since the view may be gone when a load returns.
        /// </summary>
        bool ViewAlive { get; }
        // Open the news_articles window report; news_notification also zeroes
        // UnreadNews first when t.who is empty. t.who === this (the search result)
        // follows it.
        void OpenSitePage(string path);
    }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum NewsChange
    {
        None        = 0,
        /// <summary>
        /// Set only while a load is running and the list already has rows, so those rows stay
        /// visible.
        /// </summary>
        ListLoading = 1 << 0,  // true while Loading && t.list.length — the list stays
        /// <summary>
        /// Restart comes before the loader in the read order, so reading in that order re-enters
        /// nextPage.
        /// </summary>
        ListReset   = 1 << 1,  // restart (before the loader so its idle evaluation
                               // re-enters nextPage, as in the js read order)
        Append      = 1 << 2,  // the fresh page, unused rows first (js array order)
        /// <summary>
        /// A null article means the detail pane is cleared.
        /// </summary>
        Article     = 1 << 3,  // the detail, from whichever source won (null = cleared)
    }
}
