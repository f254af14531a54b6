using System;
using System.Collections.Generic;

namespace UR.Game.Screens.SpotWall
{
    /// <summary>An opened spot's thread. Shows the last 5 comments until
    /// expanded to all of them.</summary>
    public sealed class SpotThread
    {
        public const int Shown = 5;

        public event Action<bool> Changed; // reset
        public event Action RepliesChanged;

        public SpotPost Post { get; }
        public bool Expanded { get; private set; }
        /// <summary>
        /// Collapsed view starts at Count-5 (e.g. 12 comments → index 7); at 5 or fewer it shows
        /// all of them.
        /// </summary>
        public int From => Expanded ? 0 : Math.Max(0, All.Count - Shown);
        public List<SpotPost> All { get; } = new List<SpotPost>();
        public bool Open { get; private set; } = true; // cleared when the owner switches away

        readonly ISpotWallData data;

        internal SpotThread(ISpotWallData data, SpotPost post)
        {
            this.data = data;
            Post = post;
        }

        public void Start() => Load(0);  // loading until the first page lands

        /// <summary>Switch-away guard: pages still in flight land on deaf ears.</summary>
        public void Close() => Open = false;

        public void Expand()
        {
            Expanded = true;
            Changed?.Invoke(false); // repaint in place
        }

        void Load(int page)
        {
            if (page == 0)
            {
                All.Clear();
                // true tells the view to reset to a loading state; false is an in-place repaint.
                Changed?.Invoke(true);
            }
            data.LoadComments(Post.ID, page, (items, hasNext) =>
            {
                // Once closed, later pages are neither added nor chained.
                if (!Open) return; // owner closed
                if (items != null) All.AddRange(items);
                // Keeps paging only while a full page of at least 50 arrives, capped at 10 pages
                // (about 500 comments).
                if (hasNext && items != null && items.Count >= 50 && page + 1 < 10)
                {
                    Load(page + 1);
                    return;
                }
                Changed?.Invoke(false);
            });
        }

        /// <summary>Send gate: blank or whitespace-only → nothing.</summary>
        public static bool CanSend(string trimmed) =>
            !string.IsNullOrWhiteSpace(trimmed);

        /// <summary>Sends <paramref name="encoded"/> (the caller encodes the
        /// markup): on success the counter goes up,
        /// it re-collapses to the last 5, and they start loading again.</summary>
        public void Send(string encoded)
        {
            // On success the thread reloads from page 0 even if it was already closed.
            data.Comment(Post.ID, encoded, () =>
            {
                Post.Replies++;
                RepliesChanged?.Invoke();
                Expanded = false;
                Load(0);
            });
        }
    }
}
