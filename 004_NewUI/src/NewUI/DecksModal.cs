/*
 * Builds and drives the "My decks" modal in UI Toolkit. A lazily created presenter owns the deck
 * list, the search query and the actions, and it reaches the game through the nested
 * DecksModalHost. Show creates the presenter, then mounts a composition whose host calls BuildBox
 * to build the box once. BuildBox stores the list and count elements in static fields. Each
 * Changed event from the presenter calls Render, which rebuilds every row from scratch.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.DecksModal;

namespace NewUI
{
    // The "My decks" modal: a search field, the deck count, a "Create a deck" button
    // and a list of deck rows with edit, play and delete actions.
    public static class DecksModal
    {
        /// <summary>
        /// Set by BuildBox. Render does nothing while this is still null, so presenter changes
        /// before the box exists are ignored.
        /// </summary>
        static VisualElement list;
        static Label count;
        static UR.Game.Screens.DecksModal.DecksModalPresenter presenter;
        static IDecksModalComposition composition;

        public static UR.Game.Screens.DecksModal.DecksModalPresenter Presenter { get { return Ensure(); } }

        /// <summary>
        /// Creates the presenter on first use and hooks its Changed event to Render, so every later
        /// state change repaints the list. The subscription is made only once, together with the
        /// creation.
        /// </summary>
        static UR.Game.Screens.DecksModal.DecksModalPresenter Ensure()
        {
            if (presenter == null)
            {
                presenter = new UR.Game.Screens.DecksModal.DecksModalPresenter(new DecksModalHost());
                presenter.Changed += _ => Render();
            }
            return presenter;
        }

        static readonly IDecksModalCompositionHost compositionHost = new CompositionHost();

        static IDecksModalComposition CreateComposition(UiPlatform p)
        {
            IDecksModalComposition c = UiCompositions.Create<IDecksModalCompositionHost, IDecksModalComposition>(
                p,
                compositionHost);
            return c;
        }

        /// <summary>
        /// Ensure must run before the box is built, because BuildBox reads the presenter field
        /// directly and binds presenter.Create at build time. The composition is created once and
        /// reused on later opens. Refresh runs last, after the modal is on screen, so that its
        /// Changed event finds the list in place.
        /// </summary>
        public static void Show(Action<int> onPick, Action onNew)
        {
            Ensure().Show(onPick, onNew);
            if (composition == null) composition = CreateComposition(UiPlatforms.Current());
            VisualElement slot = composition.Mount();
            SiteModal.Show(T._("My decks"), slot, "dkm-sheet");
            presenter.Refresh();
        }

        // ------------------------------------------------------------------ build

        static VisualElement BuildBox()
        {
            var box = UITK.E("dkm");
            var bar = UITK.E("dkm-bar");
            count = UITK.L("dkm-count komik", "");
            bar.Add(count);
            var search = new TextField { value = "" };
            search.AddToClassList("dkm-search");
            search.textEdition.placeholder = T._("Search a deck");
            search.RegisterValueChangedCallback(e => presenter.SetQuery(e.newValue));
            bar.Add(search);
            var create = UITK.Btn("gbtn room-play dkm-new",
                                  T._("Create a deck").ToUpperInvariant(), presenter.Create);
            UITK.ApplyGoldRelief(create);
            bar.Add(create);
            box.Add(bar);

            list = UITK.E("dkm-list");
            box.Add(list);
            return box;
        }

        /// <summary>
        /// Clears the list and rebuilds it. The header shows the count of all decks against the
        /// maximum, for example "3 / 5 DECKS". The create button is looked up as a sibling of the
        /// list and is enabled only while the presenter allows another deck.
        /// </summary>
        static void Render()
        {
            if (list == null) return;
            list.Clear();
            int n = presenter.Count;
            count.text = (n + " / " + presenter.Max + " " + T._("decks")).ToUpperInvariant();
            var create = list.parent?.Q(null, "dkm-new");
            if (create != null) create.SetEnabled(presenter.CanCreate);
            // With no decks at all, only the note is added, so the search-miss note below is never
            // shown alongside it.
            if (n == 0) { list.Add(UITK.L("mks-note", T._("No deck."))); return; }
            int decksModalRenderI = 0;
            foreach (var dr in presenter.Shown)
            {
                VisualElement row = Row(dr);
                row.AddToClassList("pre");                           // rows rise in with the list
                VisualElement rowRef = row;
                // Removing "pre" after a delay lets each row transition in. The delay is 20 +
                // min(i, 12) * 30 ms, so the first row starts at 20 ms, the second at 50 ms, and
                // every row from the thirteenth on starts at 380 ms.
                rowRef.schedule.Execute(() => rowRef.RemoveFromClassList("pre"))
                    .StartingIn(20 + Mathf.Min(decksModalRenderI++, 12) * 30);                  // staggered
                list.Add(row);
            }
            // Decks exist, but the current query filters all of them out.
            if (presenter.Shown.Count == 0) list.Add(UITK.L("mks-note", T._("No deck matches this search.")));
        }

        static VisualElement Row(UR.Game.Screens.DecksModal.DeckRow dr)
        {
            Deck d = (Deck)dr.Handle;
            bool current = dr.Current;
            // The "on" class marks the deck selected as in play.
            var row = UITK.E("dkm-row" + (current ? " on" : ""));

            var clans = UITK.E("dkm-clans");            // the leading portrait strip
            row.Add(clans);

            var mid = UITK.E("dkm-mid");
            var title = UITK.E("dkm-title");
            title.Add(UITK.L("dkm-name komik", dr.Name));
            if (current) title.Add(UITK.L("dkm-inplay komik", T._("In play").ToUpperInvariant()));
            mid.Add(title);
            mid.Add(UITK.DeckMeta(d, clans));
            row.Add(mid);
            // the portraits are resolved by the server, so a deck whose cards
            // are not loaded yet gets them fetched in place
            presenter.LoadCharacters(dr, () => row.panel != null, () => {
                var old = mid.Q(null, "deck-meta");
                if (old != null) old.RemoveFromHierarchy();
                mid.Add(UITK.DeckMeta(d, clans));
            });

            var acts = UITK.E("dkm-acts");
            acts.Add(Act("\uf303", T._("Edit"), "edit", () => presenter.Edit(dr)));                            // the pencil
            acts.Add(Act("\uf04b", T._("Play"), "play", () => presenter.Play(dr)));                            // the play triangle
            // The deck in play gets no delete action.
            if (!current) acts.Add(Act("\uf1f8", T._("Delete"), "del", () => presenter.AskDelete(dr)));        // the trash can
            row.Add(acts);

            // a click anywhere on the row opens the editor
            UITK.OnClick(row, () => presenter.Edit(dr));
            return row;
        }

        static VisualElement Act(string glyph, string tip, string cls, Action onClick)
        {
            var vis = (VisualElement)UITK.L("fas dkm-act " + cls, glyph);   // the font-awesome glyphs
            vis.tooltip = tip;
            // Stops the click from bubbling up to the row, so an icon press does not also open the
            // editor.
            vis.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            UITK.OnClick(vis, onClick);
            return vis;
        }

        sealed class DecksModalHost : UR.Game.Screens.DecksModal.IDecksModalHost
        {
            public System.Collections.Generic.List<UR.Game.Screens.DecksModal.DeckRow> LoadedDecks()
            {
                var rows = new System.Collections.Generic.List<UR.Game.Screens.DecksModal.DeckRow>();
                DecksView dv = DecksView.Instance;
                // Returns an empty list when no decks view or deck map is available.
                if (dv == null || dv.LoadedDecks == null) return rows;
                var keys = new System.Collections.Generic.List<int>(dv.LoadedDecks.Keys);
                // Sorting the keys makes the row order follow the deck keys in ascending order,
                // whatever order the dictionary returns them in.
                keys.Sort();
                foreach (int key in keys)
                {
                    Deck d = dv.LoadedDecks[key];
                    rows.Add(new UR.Game.Screens.DecksModal.DeckRow
                    {
                        Key = key, Name = Name(d), Current = key == dv.SelectedDeckIndex,
                        Id = d.ID,
                        NeedsCharacters = (d.TemporaryCharacters == null || d.TemporaryCharacters.Count == 0) && d.ID > 0,
                        Handle = d
                    });
                }
                return rows;
            }

            // the deck name, flagged with `*` when local changes are pending
            static string Name(Deck d)
            {
                // A non-empty temporary name takes precedence. For example, an edited deck renamed
                // "Aggro" shows as "Aggro*".
                string n = string.IsNullOrEmpty(d.TemporaryName) ? d.Name : d.TemporaryName;
                return d.IsEdited() ? n + "*" : n;
            }

            /// <summary>
            /// Reports 0 when there is no player manager or no player.
            /// </summary>
            public int MaxDecks { get { Player p = PlayerMng.Instance != null ? PlayerMng.Instance.Player : null; return p == null ? 0 : p.MaxDecks; } }
            public void HideModal() { SiteModal.Hide(); }
            public void Play() { if (HomeScene.Instance != null) HomeScene.Instance.OnPlay(); }

            // The deck's cards come back from the server; stillShown guards the
            // repaint, and done is the element repaint.
            public void FetchCharacters(UR.Game.Screens.DecksModal.DeckRow deck, System.Func<bool> stillShown, System.Action done)
            {
                Deck deckRef = (Deck)deck.Handle;
                CollectionHandler.GetDeckCharacters(deckRef.ID, chars =>
                {
                    // A late reply is dropped if the row has left the panel, and a null reply is
                    // ignored. In both cases the deck keeps no characters and the row is not
                    // repainted.
                    if (!stillShown() || chars == null) return;
                    deckRef.TemporaryCharacters = chars;
                    done();
                });
            }
            public void RemoveDeck(UR.Game.Screens.DecksModal.DeckRow deck, System.Action done)
            {
                CollectionHandler.RemoveDeck((Deck)deck.Handle, () => done());
            }
            // The row is gone, so drop its loaded deck now.
            public void DropLoaded(int key) { DecksView dv = DecksView.Instance; if (dv != null && dv.LoadedDecks != null) dv.LoadedDecks.Remove(key); }

            public void ConfirmDelete(string titleKey, string textKey, string literalName, System.Action yes)
            {
                // The deck name goes in as an argument of the localized text. Only a confirmation
                // calls yes, and the other choice passes no callback.
                GenericPopupView.Instance.Show(T._(titleKey), T._(textKey, literalName), () => yes(), null, false);
            }
        }

        sealed class CompositionHost : IDecksModalCompositionHost
        {
            /// <summary>
            /// Gives the composition access to the modal's own box builder, which also assigns the
            /// list and count fields that Render relies on.
            /// </summary>
            public VisualElement BuildBox() { return DecksModal.BuildBox(); }
        }
    }
}
