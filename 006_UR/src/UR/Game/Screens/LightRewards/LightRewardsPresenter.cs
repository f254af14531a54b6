using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.LightRewards {
    /// One granted reward with its display kind.
    public sealed class LightRewardItem {
        public Reward Reward;
        public LightRewardKind Kind;
    }

    /// The reward sheet: closes the zoom and the info card first, lists the rewards, sizes the grid.
    public sealed class LightRewardsPresenter : IDisposable {
        private readonly ILightRewardsHost host;

        public LightRewardsPresenter(ILightRewardsHost host) {
            this.host = host ?? throw new ArgumentNullException("host");
        }

        public static readonly string RewardsKey = T._TAG("Rewards");

        // ------------------------------------------------------------------ data

        /// The fewest columns the grid starts from.
        public const int Cols = 2;
        public const float Gap = 12f;                 // px between cells
        public const float Pad = 16f;                 // side margin, both sides
        public const float MaxCell = 190f;            // px: the widest cell
        public const float MinCell = 88f;             // below this a cell stops being a readable card — stop adding columns
        public const float Aspect = 0.72f;            // cell width / height
        public const float ChromeFallback = 78f;      // measured content chrome used before the runtime has metrics

        // ------------------------------------------------------------------ state

        public event Action<LightRewardsChange> Changed;
        /// the caption line (null when none given)
        public string Caption { get; private set; }
        public bool IsOpen { get; private set; }

        /// rewards of the result, in order (what the functional grid reads)
        public List<LightRewardItem> Items { get; } = new List<LightRewardItem>();
        /// the sheet's title (null when none given)
        public string TitleLiteral { get; private set; }

        // ------------------------------------------------------------------ open / close

        /// Close the zoom and hide the info card, build the grid from the rewards' kinds, open and log the view.
        public void Show(List<Reward> rewards, string title, string caption) {
            host.CloseBattleZoom();
            host.HideInfoCard();
            TitleLiteral = string.IsNullOrEmpty(title) ? null : title;
            Caption = string.IsNullOrEmpty(caption) ? null : caption;
            Items.Clear();
            // The value is read only when the type is "sticker", so other rewards never cast or
            // inspect Value; rewards must not be null.
            foreach (var r in rewards) Items.Add(new LightRewardItem { Kind = KindOf(r.Type, () => (int)r.Value), Reward = r });
            IsOpen = true;
            var h = Changed; if (h != null) h(LightRewardsChange.Opened);
            host.LogView();
        }

        public LightRewardKind KindOf(string type, Func<int> value) {
            // The match is ordinal and case-sensitive; a null type throws.
            if (type.Equals("card")) return LightRewardKind.Card;
            // A sticker the host does not have falls through to Other.
            if (type.Equals("sticker") && host.HasSticker(value())) return LightRewardKind.Sticker;
            return LightRewardKind.Other;
        }

        /// The sheet closed: reset for the next Show.
        public void Closed() { IsOpen = false; Items.Clear(); }

        // ------------------------------------------------------------------ layout

        /// Biggest cells across the viewport, starting at Cols columns: add columns until the rows fit the height
        /// budget or a cell would drop below MinCell. Both sizes are at least 1.
        public static void CellSize(int n, float viewportWidth, float availH, out float cellW, out float cellH) {
            cellW = 0f; cellH = 0f;
            // The search tries from Cols up to max(n, Cols) columns. Whichever width was computed
            // last is kept, even when nothing fit.
            for (int cols = Cols; cols <= Math.Max(n, Cols); cols++) {
                // Example: width 400 with 2 columns gives min(floor((400-32-24)/2)-3, 190) = 169,
                // and a height of 169/0.72 ≈ 234.7.
                float w = Math.Min((float)Math.Floor((viewportWidth - Pad * 2f - Gap * cols) / cols) - 3f, MaxCell);
                float h = w / Aspect;
                cellW = w; cellH = h;
                if (w < MinCell) break;
                int rows = (int)Math.Ceiling(n / (float)cols);
                // A budget of 0 or less, as returned for an unmeasured root, accepts the first
                // column count that keeps cells at MinCell or wider.
                if (availH <= 0f || rows * (h + Gap) <= availH) break;
            }
            // A tiny viewport can give negative sizes; they are clamped to 1.
            cellW = Math.Max(cellW, 1f); cellH = Math.Max(cellH, 1f);
        }

        /// Height budget for the grid: 90% of root height minus the sheet's chrome (sheet minus scroll height, or
        /// ChromeFallback before both are measured) and the padding. NaN/non-positive root → 0.
        public static float GridHeightBudget(float rootH, float sheetH, float scrollH) {
            if (float.IsNaN(rootH) || rootH <= 1f) return 0f;
            // Both heights must be real and above 1 before their difference is trusted as chrome.
            float frame = !float.IsNaN(sheetH) && sheetH > 1f && !float.IsNaN(scrollH) && scrollH > 1f
                ? sheetH - scrollH : ChromeFallback;
            // Example: root 800, sheet 600, scroll 500 gives 720-100-16 = 604. The result can be
            // negative for a short root.
            return rootH * 0.9f - frame - Pad;
        }

        /// Compact state for the harness assertions.
        public string Snapshot() {
            var sb = new StringBuilder();
            sb.Append("open=").Append(IsOpen);
            sb.Append(";title=").Append(TitleLiteral ?? "-").Append(";caption=").Append(Caption ?? "-");
            sb.Append(";items=");
            for (int i = 0; i < Items.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Items[i].Kind); }
            return sb.ToString();
        }

        public void Dispose() { Changed = null; }
    }
}
