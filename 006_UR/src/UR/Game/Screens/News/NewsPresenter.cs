/*
 * Holds the paging state of a news list and switches to a single-article view. ShowList resets to
 * a first request of Page items, and scrolling near the bottom asks for Page more. Each load
 * callback records whether more items exist and raises Append. The view then calls TakeAppend to
 * learn which range of items is new. Callbacks that arrive after the view has gone are ignored.
 */
using System;
using System.Text;
namespace UR.Game.Screens.News
{
public sealed class NewsPresenter : IDisposable
{
    public const int Page = 10;
    public const float PrefetchDistance = 200f;

    private readonly INewsData data;

    public string Title { get; private set; } = "";
    public bool ListMode { get; private set; }
    public bool Loading { get; private set; }
    public bool HasMore { get; private set; }
    public int Requested { get; private set; }
    public int Shown { get; private set; }
    /// <summary>
    /// True when Title is a translation tag rather than literal article text.
    /// </summary>
    public bool TitleIsKey { get; private set; }

    /// <summary>0 means the article has no comment thread.</summary>
    public long ForumSubjectId { get; private set; }
    public bool HasComments => ForumSubjectId != 0;

    public event Action<NewsChange> Changed;

    public NewsPresenter(INewsData data)
    {
        this.data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public void ShowList()
    {
        // The list title is a tag, while ShowArticle stores a literal title.
        Title = T._TAG("News");
        TitleIsKey = true;
        ListMode = true;
        Loading = true;
        HasMore = false;
        Requested = Page;
        Shown = 0;
        Raise(NewsChange.ListLoading);
        // LoadMore receives the cumulative item count, not the size of one page.
        data.LoadMore(Requested, more =>
        {
            // Returning here also leaves Loading set, so no further scroll requests start.
            if (!data.ViewAlive) return;
            Loading = false;
            HasMore = more;
            Raise(NewsChange.ListReset | NewsChange.Append);
        });
    }

    /// <summary>
    /// Hands out the half-open range [from, to) of items not yet shown. Example: Shown 10 and Count
    /// 20 give from 10 and to 20, and Shown becomes 20. A second call without new data returns from
    /// equal to to.
    /// </summary>
    public void TakeAppend(out int from, out int to)
    {
        from = Shown;
        to = data.Count;
        Shown = to;
    }

    public void Scrolled(float value, float max)
    {
        // The Loading check keeps requests from overlapping, and HasMore stops paging once the
        // source reports no more items.
        if (!ListMode || Loading || !HasMore) return;
        // Example: with max 1000, a load starts once value reaches 800. A max of zero or less
        // means there is nothing to scroll.
        if (max <= 0 || value < max - PrefetchDistance) return;
        Loading = true;
        // Requested grows by Page on each load: 10, then 20, then 30.
        Requested += Page;
        data.LoadMore(Requested, more =>
        {
            if (!data.ViewAlive) return;
            Loading = false;
            HasMore = more;
            Raise(NewsChange.Append);
        });
    }

    public void ShowArticle(string title, long forumSubjectId)
    {
        ListMode = false;
        Title = title;
        TitleIsKey = false;
        ForumSubjectId = forumSubjectId;
        Raise(NewsChange.Article);
    }

    public static string CommentsPath(long forumSubjectId)
        => "/community/forum/?mode=viewsubject&id_subject=" + forumSubjectId + "&subject_page=last";

    /// <summary>
    /// Uses the ForumSubjectId stored by the last ShowArticle call.
    /// </summary>
    public void OpenComments() => data.OpenSitePage(CommentsPath(ForumSubjectId));

    public string Snapshot()
    {
        var sb = new StringBuilder();
        sb.Append("list=").Append(ListMode).Append(";loading=").Append(Loading).Append(";more=").Append(HasMore);
        sb.Append(";requested=").Append(Requested).Append(";shown=").Append(Shown).Append(";title=").Append(Title);
        return sb.ToString();
    }

    private void Raise(NewsChange c) => Changed?.Invoke(c);
    public void Dispose() => Changed = null;
}
}
