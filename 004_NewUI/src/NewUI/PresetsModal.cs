/*
 * Builds and drives a modal that lists public deck presets, with a search box, clan and creator
 * selectors, format chips, a sortable table and a "See more" button. A lazily created presenter
 * holds the query, sort and loaded rows, and its Changed event routes each flagged change to
 * RenderFilters or Render, which rebuild the cached containers from presenter state. Show mounts a
 * platform-specific composition, which calls back into MountTable through CompositionHost to
 * create those containers before pr.Opened() runs. The nested PresetsData and PresetsNav classes
 * give the presenter its server calls and its navigation and popups.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Presets;

namespace NewUI
{
    public static class PresetsModal
    {
        /// <summary>
        /// Containers created in MountTable and reused by every render; they are null until the
        /// first mount, so RenderFilters and Render return early while filters or table is still
        /// null.
        /// </summary>
        private static VisualElement filters, chips, table, more;
        private static PresetsPresenter presenter;
        private static IPresetsModalComposition composition;


        /// <summary>
        /// Creates the presenter on first access and subscribes OnPresenterChanged at that moment;
        /// later reads return the same instance, so the handler is attached only once.
        /// </summary>
        public static PresetsPresenter Presenter
        {
            get
            {
                if (presenter == null)
                {
                    presenter = new PresetsPresenter(new PresetsData(), new PresetsNav());
                    presenter.Changed += OnPresenterChanged;
                }
                return presenter;
            }
        }

        /// <summary>
        /// Built for the platform reported at first use and cached, so later Show calls reuse the
        /// same composition.
        /// </summary>
        private static IPresetsModalComposition Composition =>
            composition ?? (composition = CreateComposition(UiPlatforms.Current()));

        private static IPresetsModalComposition CreateComposition(UiPlatform p) =>
            UiCompositions.Create<IPresetsModalCompositionHost, IPresetsModalComposition>(p, new CompositionHost());

        /// <summary>
        /// Lets the composition reach the private MountTable through the host interface.
        /// </summary>
        private sealed class CompositionHost : IPresetsModalCompositionHost
        {
            public void MountTable(VisualElement box) => PresetsModal.MountTable(box);
        }

        /// <summary>
        /// Flags can combine, so one change may run several steps in this order: filters, then the
        /// loading note, then the table, then the error note. The Loading step checks table itself,
        /// while the Filters and Table steps rely on the null checks inside their render methods.
        /// </summary>
        private static void OnPresenterChanged(PresetsChange c)
        {
            if ((c & PresetsChange.Filters) != 0) RenderFilters();
            if ((c & PresetsChange.Loading) != 0 && table != null) { table.Clear(); table.Add(UITK.L("mks-note", "…")); }
            if ((c & PresetsChange.Table) != 0) Render();
            if ((c & PresetsChange.Error) != 0) { table.Clear(); table.Add(UITK.L("mks-note", presenter.LoadError)); }
        }

        public static void Show() => Composition.Mount(UITK.E("prm"));

        /// <summary>
        /// The filters, chips, table and more fields must all be assigned before pr.Opened(), so
        /// any change the presenter raises after opening finds them in place for rendering.
        /// </summary>
        private static void MountTable(VisualElement box)
        {
            PresetsPresenter pr = Presenter;

            VisualElement bar = UITK.E("prm-bar");
            TextField search = new TextField { value = pr.Query };
            search.AddToClassList("prm-search");
            search.textEdition.placeholder = T._("Search a preset");
            // Each edit passes the whole new text to SetQuery.
            search.RegisterValueChangedCallback(e => pr.SetQuery(e.newValue));
            bar.Add(search);
            filters = UITK.E("prm-filters");
            bar.Add(filters);
            Label publish = UITK.Btn("gbtn room-play prm-publish", T._("Publish my deck").ToUpperInvariant(), pr.Publish);
            UITK.ApplyGoldRelief(publish);
            bar.Add(publish);
            box.Add(bar);

            chips = UITK.E("prm-chips");
            box.Add(chips);
            table = UITK.E("prm-table");
            box.Add(table);
            more = UITK.E("prm-more");
            box.Add(more);

            // The sheet is shown with box already filled, before the presenter is told it opened.
            SiteModal.Show(T._("Public presets"), box, "prm-sheet", null);
            pr.Opened();
        }

        /// <summary>
        /// Rebuilds the three selectors and all format chips on each call. A clan selector shows
        /// ClanLabel for its slot, or the default key when that returns null, and is marked on when
        /// its clan ID is nonzero; the creator selector switches its text and on state by Mine.
        /// </summary>
        private static void RenderFilters()
        {
            if (filters == null) return;
            PresetsPresenter pr = presenter;
            filters.Clear();
            filters.Add(Select(pr.ClanLabel(1) ?? T._(PresetsPresenter.Clan1Key), pr.Clan1 != 0, () => pr.PickClan(1)));
            filters.Add(Select(pr.ClanLabel(2) ?? T._(PresetsPresenter.Clan2Key), pr.Clan2 != 0, () => pr.PickClan(2)));
            filters.Add(Select(pr.Mine ? T._(PresetsPresenter.MeKey) : T._(PresetsPresenter.AnyoneKey), pr.Mine, pr.PickCreator));

            // chips has no null check of its own; MountTable creates it together with filters,
            // which is checked above.
            chips.Clear();
            Action<string, int> chip = (label, id) =>
            {
                Label c = UITK.L("prm-chip komik" + (pr.Format == id ? " on" : ""), label.ToUpperInvariant());
                UITK.OnClick(c, () => pr.PickFormat(id));
                chips.Add(c);
            };
            // ID 0 stands for all formats, so with Format 0 the first chip gets the on class; with
            // Format 3 only the chip whose DeckFormat ID is 3 does.
            chip(T._(PresetsPresenter.AllFormatsKey), 0);
            foreach (DeckFormat f in pr.ChipFormats()) chip(f.Name, f.ID);
        }

        /// <summary>
        /// Builds one clickable selector with the label and an icon glyph, adding on to its classes
        /// when on is true.
        /// </summary>
        private static VisualElement Select(string label, bool on, Action onClick)
        {
            VisualElement s = UITK.E("prm-sel" + (on ? " on" : ""));
            s.Add(UITK.L("", label));
            s.Add(UITK.L("fas prm-sel-ic", "\uF078"));
            UITK.OnClick(s, onClick);
            return s;
        }

        /// <summary>
        /// Returns while table is missing or detached from any panel, so changes arriving after the
        /// sheet is removed draw nothing. Otherwise it rebuilds the header, then one row per
        /// visible preset, then the more area.
        /// </summary>
        private static void Render()
        {
            if (table == null || table.panel == null) return;
            PresetsPresenter pr = presenter;
            table.Clear();

            VisualElement head = UITK.E("prm-row prm-head");
            head.Add(Head("name", T._("Preset"), PresetsCol.Name));
            head.Add(Head("fmt", T._("Designed for"), PresetsCol.Format));
            // The Clans and Copy headers are plain labels and offer no sorting.
            head.Add(UITK.L("prm-c clans", T._("Clans").ToUpperInvariant()));
            head.Add(Head("num", "\uF005", PresetsCol.Stars, true));
            head.Add(Head("num", "\uF6DE", PresetsCol.Power, true));
            head.Add(Head("num", "\uF7E4", PresetsCol.Damage, true));
            head.Add(Head("likes", "\uF004", PresetsCol.Likes, true));
            head.Add(UITK.L("prm-c copy", T._("Copy").ToUpperInvariant()));
            head.Add(Head("date", T._("Date"), PresetsCol.Date));
            table.Add(head);

            List<Preset> rows = pr.Visible();
            int i = 0;
            foreach (Preset p in rows)
            {
                VisualElement l = Line(p);
                l.AddToClassList("pre");
                // Each row starts with the pre class and drops it after DealDelayMs for its index;
                // i++ is evaluated when the schedule is set, so rows get 0, 1, 2 and so on,
                // staggering their delays.
                l.schedule.Execute(() => l.RemoveFromClassList("pre")).StartingIn(PresetsPresenter.DealDelayMs(i++));
                table.Add(l);
            }
            // i doubles as the row count, so an empty list shows the no preset note under the
            // header.
            if (i == 0) table.Add(UITK.L("mks-note", T._("No preset.")));

            more.Clear();
            // more is cleared each render, so the button appears only while HasMore is true.
            if (pr.HasMore) more.Add(UITK.Btn("btn mh-more-btn", T._("See more"), pr.LoadNext));
        }

        /// <summary>
        /// Builds a sortable header cell: text labels are upper-cased and glyph labels kept as
        /// given. The active sort column gets on and an icon chosen by SortDesc, other columns a
        /// neutral icon, and a click passes col to SortBy.
        /// </summary>
        private static VisualElement Head(string cls, string label, PresetsCol col, bool glyph = false)
        {
            PresetsPresenter pr = presenter;
            bool on = pr.SortCol == col;
            VisualElement h = UITK.E("prm-c " + cls + " prm-sort" + (on ? " on" : ""));
            h.Add(UITK.L(glyph ? "fas prm-sort-g" : "prm-sort-t", glyph ? label : label.ToUpperInvariant()));
            h.Add(UITK.L("fas prm-sort-ic", on ? (pr.SortDesc ? "\uF0DD" : "\uF0DE") : "\uF0DC"));
            UITK.OnClick(h, () => pr.SortBy(col));
            return h;
        }

        /// <summary>
        /// Builds one row, adding stale when the preset is no longer compatible. The whole row
        /// opens the preset on click, so the author link, like cell and copy button each stop their
        /// click from bubbling up to the row.
        /// </summary>
        private static VisualElement Line(Preset p)
        {
            VisualElement l = UITK.E("prm-row prm-line" + (p.IsStillCompatible ? "" : " stale"));

            VisualElement name = UITK.E("prm-c name");
            name.Add(UITK.L("prm-name komik", p.Name ?? ""));
            if (p.Player != null && !string.IsNullOrEmpty(p.Player.Name))
            {
                Label by = UITK.L("prm-by", T._("by {0}", p.Player.Name));
                // Copied into a local so the click handler keeps this preset's player.
                Player author = p.Player;
                by.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
                UITK.OnClick(by, () => presenter.OpenAuthor(author));
                name.Add(by);
            }
            l.Add(name);

            l.Add(UITK.L("prm-c fmt prm-fmt", p.DeckFormat != null ? p.DeckFormat.Name : "—"));

            VisualElement clans = UITK.E("prm-c clans");
            // Skips ID 0 and repeated IDs, so a preset listing clan 5 twice shows one icon; a clan
            // that yields no sprite shows nothing.
            HashSet<int> seenClans = new HashSet<int>();
            if (p.ClanIDs != null)
            {
                foreach (int id in p.ClanIDs)
                {
                    if (id == 0 || !seenClans.Add(id)) continue;
                    Clan c = PresetsArt.Clan(id);
                    Sprite art = PresetsArt.ClanSprite(c);
                    if (art == null) continue;
                    VisualElement d = UITK.E("prm-clan");
                    d.style.backgroundImage = new StyleBackground(art);
                    d.tooltip = c.Name;
                    clans.Add(d);
                }
            }
            l.Add(clans);

            l.Add(UITK.L("prm-c num prm-num komik", p.StarSum.ToString()));
            l.Add(UITK.L("prm-c num prm-num komik", p.PowerSum.ToString()));
            l.Add(UITK.L("prm-c num prm-num komik", p.DamageSum.ToString()));

            VisualElement like = UITK.E("prm-c likes");
            Label heart = UITK.L("fas prm-heart" + (p.HasLiked ? " on" : ""), "\uF004");
            Label count = UITK.L("prm-num komik", p.Score.ToString());
            like.Add(heart);
            like.Add(count);
            like.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
            // The like callback updates only this row's count and heart in place, without
            // re-rendering the table.
            UITK.OnClick(like, () => presenter.Like(p, (score, liked) =>
            {
                count.text = score.ToString();
                heart.EnableInClassList("on", liked);
            }));
            l.Add(like);

            VisualElement copy = UITK.E("prm-c copy");
            Label copyBtn = UITK.L("fas prm-copy", "\uF0C5");
            copyBtn.tooltip = T._("Copy to a new deck");
            copyBtn.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
            UITK.OnClick(copyBtn, () => presenter.Copy(p));
            copy.Add(copyBtn);
            l.Add(copy);

            l.Add(UITK.L("prm-c date prm-date", WhenText(p.DateCreated)));
            UITK.OnClick(l, () => presenter.OpenPreset(p));
            return l;
        }

        /// <summary>
        /// Passes today's date and a converter that casts the timestamp to int before converting
        /// it; when prefixed comes back true the text goes through T._, otherwise it is shown as
        /// returned.
        /// </summary>
        private static string WhenText(long ts)
        {
            string text = PresetsPresenter.WhenText(ts, DateTime.Now.Date, t => AcuteUtils.GetDateTimeFromTimestamp((int)t), out bool prefixed);
            return prefixed ? T._(text) : text;
        }

        /// <summary>
        /// Server and cache access used by the presenter.
        /// </summary>
        private sealed class PresetsData : IPresetsData
        {
            public void LoadFormats(Action<List<DeckFormat>> done) => CollectionHandler.GetAllDeckFormats(done);

            /// <summary>
            /// Requests one page of 25 presets with the query's sort and filter fields. On error it
            /// reports only the first error message with a null list; otherwise it wraps each raw
            /// entry in a Preset and reports hasNextPage, read as false when the key is absent.
            /// </summary>
            public void List(PresetsQuery q, Action<List<Preset>, bool, string> done)
            {
                string method = "presets.list";
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("page", q.Page);
                param.Add("nbPerPage", 25);
                param.Add("sortBy", q.SortBy);
                param.Add("orderBy", q.OrderBy);
                param.Add("filterClan1", q.Clan1);
                param.Add("filterClan2", q.Clan2);
                param.Add("filterFormat", q.Format);
                param.Add("filterPlayer", q.Player);
                API.DoSingleApiCall(new APICall(method, param,
                    (data, errors) =>
                    {
                        if (errors != null && errors.HasErrors()) { done(null, false, errors.Errors[0].Message); return; }
                        List<Preset> list = new List<Preset>();
                        List<object> raw = data.Get("presets") as List<object>;
                        // A missing or non-list presets value yields an empty list, not null.
                        if (raw != null) foreach (object o in raw) list.Add(new Preset(new Data(o)));
                        done(list, data.Exist("hasNextPage") && data.Get<bool>("hasNextPage"), null);
                    },
                    null, false));
            }

            public void Like(int presetId, Action<int, bool> done) => PresetsHandler.LikePreset(presetId, (score, liked) => done(score, liked));

            public void Copy(int presetId, string deckName, Action done, Action failed) =>
                PresetsHandler.CopyPreset(presetId, _ => done(), deckName, failed);

            /// <summary>
            /// Reports 0 when no player manager or player is loaded.
            /// </summary>
            public int MyPlayerId => PlayerMng.Instance != null && PlayerMng.Instance.Player != null
                ? PlayerMng.Instance.Player.ID : 0;

            public string ClanName(int id) { Clan c = PresetsArt.Clan(id); return c == null ? null : c.Name; }

            public List<Clan> Clans => ClansMng.Instance != null ? ClansMng.Instance.Clans : null;

            /// <summary>
            /// Returns null for an ID not in the collection cards.
            /// </summary>
            public string CardName(int id) =>
                !CardsDB.Instance.CollectionCards.ContainsKey(id) ? null : CardsDB.Instance.CollectionCards[id].Name;
        }

        /// <summary>
        /// Navigation and popups the presenter asks for.
        /// </summary>
        private sealed class PresetsNav : IPresetsNav
        {
            /// <summary>
            /// Same attached-to-panel test that Render uses.
            /// </summary>
            public bool TableAlive => table != null && table.panel != null;
            public void HideModal() => SiteModal.Hide();

            public void ShowPublish()
            {
                if (DeckToolsUITKView.Instance != null) DeckToolsUITKView.Instance.ShowPublish();
            }

            public void ShowProfile(Player author) => ProfileUITKView.Instance.Show(author, false);

            /// <summary>
            /// Switches home to the collection before opening the preset there; does nothing
            /// without the home scene or its collection view.
            /// </summary>
            public void OpenPreset(Preset p)
            {
                if (HomeScene.Instance != null && HomeScene.Instance.CollectionView != null)
                {
                    HomeScene.Instance.OnCollection();
                    HomeScene.Instance.CollectionView.OpenPreset(p);
                }
            }

            /// <summary>
            /// Item order fixes the indexes, 0 for anyone and 1 for me; current selects the
            /// starting item and the chosen index goes to CreatorPicked.
            /// </summary>
            public void ChooseCreator(int current)
            {
                List<string> items = new List<string>();
                items.Add(T._(PresetsPresenter.AnyoneKey));
                items.Add(T._(PresetsPresenter.MeKey));
                ChoicePopupView.Show(T._("Created by"), items, current, presenter.CreatorPicked);
            }

            /// <summary>
            /// Index 0 is all clans with no sprite, so clans[k] appears at index k+1; ClanPicked
            /// receives the slot, this same list and the chosen index to map it back.
            /// </summary>
            public void ChooseClan(int slot, string titleKey, List<Clan> clans, int current)
            {
                List<string> names = new List<string>();
                names.Add(T._("All clans"));
                List<Sprite> sprites = new List<Sprite>();
                sprites.Add(null);
                foreach (Clan c in clans) { names.Add(c.Name); sprites.Add(ClansMng.Instance.GetClanSpriteLow(c, false)); }
                ChoicePopupView.Show(T._(titleKey), names, sprites, current, i => presenter.ClanPicked(slot, clans, i), null);
            }

            public void Alert(string titleKey, string textKey, string arg) =>
                GenericPopupView.Instance.Show(T._(titleKey), T._(textKey, arg), false);

            public void AskDeckName(string initial)
            {
                GenericPopupView.Instance.SetNextInputRules(32, true);
                GenericPopupView.Instance.Show(T._("Name your deck"), T._("Name this copied deck"), T._("Deck name"),
                    presenter.DeckNamed, null, false, false, false, initial);
            }

            /// <summary>
            /// Shows a toast when the toast view exists, otherwise a popup with the same text.
            /// </summary>
            public void Copied()
            {
                if (HomeToastView.Instance != null) HomeToastView.Instance.ShowToast(T._("Preset copied to a new deck!"));
                else GenericPopupView.Instance.Show(T._("Success"), T._("Preset copied to a new deck!"), false);
            }
        }

        /// <summary>
        /// Clan returns null without ClansMng, and ClanSprite returns null for a null clan; a clan
        /// found here implies ClansMng.Instance was present for the sprite call.
        /// </summary>
        private static class PresetsArt
        {
            public static Clan Clan(int id) => ClansMng.Instance != null ? ClansMng.Instance.GetClan(id) : null;
            public static Sprite ClanSprite(Clan c) => c == null ? null : ClansMng.Instance.GetClanSpriteLow(c, false);
        }
    }
}
