/*
 * Builds and opens the collection-grades modal, filling one content element with an intro line, an
 * optional collection-progress bar and a grid of grade tiles. The grade state comes from a
 * presenter that reads the card database through a small services adapter. The content element is
 * assigned only in MountBox, which is reachable only through the composition host, so Show relies
 * on the composition's Mount to set it before anything is added. Tiles appear one after another
 * through a timed class removal.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Grades;

namespace NewUI
{
    /// <summary>Grade modal: how each collection grade is earned.</summary>
    public static class GradesModal
    {
        static GradesPresenter presenter;
        /// <summary>
        /// Created on first access and reused by every later Show.
        /// </summary>
        public static GradesPresenter Presenter =>
            presenter ?? (presenter = new GradesPresenter(new GradesServices()));

        private sealed class GradesServices : IGradesServices
        {
            public bool HasCollection => CardsDB.Instance != null;
            public int OwnedDistinct => CardsDB.Instance.GetTotalOwnedDistinct();
            public int TotalCards => CardsDB.Instance.GetTotalCards();
        }

        // Modal-composition seam: the platform composition mounts the content box.
        static IGradesModalComposition composition;
        sealed class CompositionHost : IGradesModalCompositionHost { public void MountBox() => GradesModal.MountBox(); }
        static readonly IGradesModalCompositionHost compositionHost = new CompositionHost();
        static IGradesModalComposition CreateComposition(UiPlatform p) =>
            UiCompositions.Create<IGradesModalCompositionHost, IGradesModalComposition>(p, compositionHost);

        static VisualElement box;

        static string Requirement(GradeTile t)
        {
            if (string.IsNullOrEmpty(t.RequirementKey)) return "";
            // A negative argument means the key takes none: an argument of 3 formats the key with
            // 3, while -1 uses the key alone. An empty key gives empty text.
            return t.RequirementArg < 0 ? T._(t.RequirementKey) : T._(t.RequirementKey, t.RequirementArg);
        }

        public static void Show(global::Player p)
        {
            // Without a player, the presenter gets a null grade and false.
            Presenter.Show(p?.Grade, p != null);
            // Created once, for whatever platform is current at the first Show, and reused
            // afterwards.
            if (composition == null) composition = CreateComposition(UiPlatforms.Current());
            composition.Mount();
            var tiles = Presenter.Tiles;

            box.Add(UITK.L("gm-intro", T._("Your grade grows with your collection: the share of the game's characters you own, then the editions you complete. From Divinity on, each grade unlocks its avatar frame.")));
            if (Presenter.ShowProgress)
            {
                var frac = Presenter.Progress;
                var prog = UITK.E("gm-prog");
                prog.Add(UITK.L("gm-prog-k", T._("Your collection")));
                // For example, a progress of 0.4567 shows as "45.67 %" and fills 45.67% of the
                // bar.
                prog.Add(UITK.L("gm-prog-v komik", (frac * 100f).ToString("0.00") + " %"));
                var bar = UITK.E("gm-bar");
                var fill = UITK.E("gm-fill");
                fill.style.width = Length.Percent(frac * 100f);
                bar.Add(fill); prog.Add(bar);
                box.Add(prog);
            }

            var grid = UITK.E("gm-grid");
            for (int i = 0; i < tiles.Length; i++)
            {
                var code = tiles[i].Code;
                var mine = tiles[i].Mine;
                var below = tiles[i].Below;
                // Mine takes precedence over below: a tile that is both gets only " mine".
                var tile = UITK.E("gm-tile" + (mine ? " mine" : below ? " done" : ""));
                // Even indices get a 2% right margin and odd ones get none, giving a two-per-row
                // spacing.
                tile.style.marginRight = (i % 2 == 0) ? Length.Percent(2f) : (Length)0f;

                var icon = UITK.E("gm-ic");
                if (tiles[i].Framed)
                {
                    var av = UITK.E("av gm-av");
                    av.style.unityBackgroundScaleMode = UnityEngine.ScaleMode.ScaleAndCrop;
                    // Framed tiles read p.PictureURL when a player is passed.
                    if (p != null) UITK.LoadRemote(p.PictureURL, av);
                    var frame = UITK.AvatarFrameOverlay(code);
                    if (frame != null) av.Add(frame);
                    icon.Add(av);
                }
                else icon.Add(UITK.L("fas gm-medal", "\uf5a2"));
                tile.Add(icon);

                var body = UITK.E("gm-b");
                var nr = UITK.E("gm-nr");
                nr.Add(UITK.L("gm-n komik", code.ToUpperInvariant()));
                if (mine) nr.Add(UITK.L("gm-mine komik", T._("Your grade").ToUpperInvariant()));
                else if (below) nr.Add(UITK.L("fas gm-ok", "\uf00c"));
                body.Add(nr);
                body.Add(UITK.L("gm-req", Requirement(tiles[i])));
                tile.Add(body);

                tile.AddToClassList("pre");
                var ct = tile;
                // Each tile drops "pre" after 40 + 25·i ms, so tile 0 reveals at 40 ms and tile 3
                // at 115 ms.
                ct.schedule.Execute(() => ct.RemoveFromClassList("pre")).StartingIn(40 + 25 * i);
                grid.Add(tile);
            }
            box.Add(grid);
            SiteModal.Show(T._("Collection grades"), box, "gm-sheet");
        }

        /// <summary>
        /// Replaces the element on every mount, so a new Show does not append to the previous
        /// content.
        /// </summary>
        static void MountBox() => box = UITK.E("gm");
    }
}
