using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UR.UI.Foundation;

namespace NewUI
{
    // "WHAT RARITIES ARE IN THIS ROOM?" — a native modal sheet over the
    // screen's UI document that lists the prizes a room or event can
    // award before the player spends. Rewards of Type "Card" carry a
    // card id, "Sticker" a sticker id, anything else a currency id
    // rendered as reward-card art, an animated icon or an inline sprite.
    public static class RewardsPreview
    {
        static GameObject host;
        public static UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter Presenter => presenter ??=
            new UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter(new RewardsPreviewData(), new RewardsPreviewHost());
        /// <summary>Layer-sequenced modal host; BACK / Escape hides the
        /// sheet. Created on the first Show.</summary>
        static LayerMount layerMount;
        static UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter presenter;
        static IRewardsPreviewComposition composition;

        static UnityEngine.UIElements.UIDocument doc;
        static VisualElement root, sheet, grid, jackpotRow, footer, actions;
        static Label titleLbl, subLbl, ruleLbl;

        static IRewardsPreviewComposition Composition => composition ??= CreateComposition(UiPlatforms.Current());

        static IRewardsPreviewComposition CreateComposition(UR.Game.Screens.UiPlatform p)
        {
            return UR.Game.Screens.UiCompositions.Create<IRewardsPreviewComposition>(p);
        }

        public static bool IsOpen => root != null && root.style.display == DisplayStyle.Flex;

        /// <summary>Open the sheet. <paramref name="rule"/> is the
        /// probability sentence; null hides the chip.
        /// <paramref name="foot"/> is an optional card pinned below
        /// the prize grid.</summary>
        public static void Show(string title, string sub, List<Prize> prizes,
            string actionLabel = null, System.Action action = null, string rule = null,
            VisualElement foot = null)
        {
            if (!EnsureHost()) return;
            // The presenter gets only the jackpot flags, in prize order. Layout decisions such as
            // Wide and Regular come from these flags, not from the visuals.
            var jackpots = new List<bool>();
            if (prizes != null)
                foreach (var j in prizes) jackpots.Add(j.Jackpot);
            var m = Presenter;
            // The action counts as present only when it has a non-empty label. Claim is what the
            // CTA invokes, so the callback runs through the presenter.
            m.Open(title, sub, rule, jackpots, !string.IsNullOrEmpty(actionLabel), action);
            titleLbl.text = m.Title;
            subLbl.text = m.Sub;
            subLbl.style.display = m.SubVisible ? DisplayStyle.Flex : DisplayStyle.None;
            ruleLbl.text = m.Rule;
            ruleLbl.style.display = m.RuleVisible ? DisplayStyle.Flex : DisplayStyle.None;
            grid.Clear();
            jackpotRow.Clear();
            // With a null or empty list, a single muted placeholder shows in the grid and no tiles
            // deal in.
            if (prizes == null || prizes.Count == 0)
                grid.Add(UITK.L("empty-note muted", "…"));
            else
            {
                // each card and amount deals in, staggered across the grid.
                int dealt = 0;
                foreach (var p in prizes)
                {
                    // The tile class depends on the jackpot flag and the presenter's Regular
                    // value, which is computed from the jackpot list passed to Open.
                    var tile = UITK.E(UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter.TileClass(p.Jackpot, m.Regular));
                    if (p.Visual != null) tile.Add(p.Visual);
                    var into = tile;
                    // A jackpot tile nests its texts in an info block under the badge. A regular
                    // tile gets the label, note and tag directly.
                    if (p.Jackpot)
                    {
                        // pinned block: badge, then the prize name and note below.
                        into = UITK.E("rwp-jack-info");
                        into.Add(UITK.L("rwp-jack-t komik", T._(UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter.JackpotKey).ToUpperInvariant()));
                        tile.Add(into);
                    }
                    if (!string.IsNullOrEmpty(p.Label))
                        into.Add(p.Komik ? UITK.Qty(p.Label, "rwp-l rwp-l-num")
                            : UITK.RichText(UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter.LabelClass(p.Label), p.Label, 16));
                    if (!string.IsNullOrEmpty(p.Note))
                        into.Add(UITK.L("rwp-note", p.Note));
                    if (!string.IsNullOrEmpty(p.Tag))
                        into.Add(UITK.L("rwp-tag komik", p.Tag));
                    tile.AddToClassList("pre");
                    var tc = tile;
                    // Every tile starts with "pre" and loses it after a delay that grows with its
                    // deal index. The counter runs across both the jackpot row and the grid, so
                    // pinned tiles take part in the stagger. The tile is captured in a local so
                    // each callback clears its own tile.
                    tc.schedule.Execute(() => tc.RemoveFromClassList("pre")).StartingIn(UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter.DealDelayMs(dealt++));
                    (p.Jackpot ? jackpotRow : grid).Add(tile);
                }
            }
            jackpotRow.style.display = jackpotRow.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            sheet.EnableInClassList("wide", m.Wide);
            footer.Clear();
            if (foot != null) footer.Add(foot);
            footer.style.display = foot != null ? DisplayStyle.Flex : DisplayStyle.None;
            actions.Clear();
            if (m.HasAction)
            {
                var cta = UITK.Btn("gbtn room-play rwp-cta", actionLabel, m.Claim);
                UITK.ApplyGoldRelief(cta);
                CtaSweep.Register(cta);
                actions.Add(cta);
            }
            actions.Add(UITK.Btn("btn rwp-close", T._(UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter.CloseKey), Hide));
            root.style.display = DisplayStyle.Flex;
            // The mount is created lazily on the first Show after the UI document exists. BACK or
            // Escape inside it routes to Hide.
            if (layerMount == null)
                layerMount = new LayerMount(doc, "rewards-preview", LayerBand.Modal, Hide);
            // mount now, remove on Hide().
            root.pickingMode = layerMount.Mount() ? PickingMode.Ignore : PickingMode.Position;
            sheet.AddToClassList("pre");   // the sweep
            // The sheet's entry sweep plays once "pre" is removed 20 ms after display. Removing it
            // in the same frame would skip the transition.
            sheet.schedule.Execute(() => sheet.RemoveFromClassList("pre")).StartingIn(20);
        }

        /// <summary>Baked reward-card art for a currency type, loaded
        /// from Resources; null when the type has none.</summary>
        public static VisualElement RewardCard(string type)
        {
            var src = RewardCardName(type);
            if (src == null) return null;
            var tex = Resources.Load<Texture2D>(
                "UITK/RewardCards/" + src);
            if (tex == null) return null;
            var card = UITK.E("rwp-rcard");
            card.style.backgroundImage = new StyleBackground(tex);
            card.pickingMode = PickingMode.Ignore;
            return card;
        }

        /// <summary>Type → name of its baked reward-card texture.
        /// Unknown types return null, so the caller keeps the inline
        /// sprite path.</summary>
        public static string RewardCardName(string type)
        {
            // Matching ignores case and underscores, so "Season_XP", "seasonxp" and "SEASONXP" all
            // map to "SeasonLevels". A null type becomes "" and returns null.
            switch ((type ?? "").ToLowerInvariant().Replace("_", ""))
            {
                case "clintz": return "Clintz";
                case "credit":
                case "credits": return "Credits";
                case "playerxp":
                case "battlepoints":
                case "battlepoint": return "BattlePoints";
                case "xp":
                case "characterxp":
                case "theriftxp": return "XP";
                case "missionpoints":
                case "missionpoint":
                case "missionxp": return "MissionPoints";
                case "seasonlevels":
                case "seasonlevel": return "SeasonLevels";
                case "seasonxp": return "SeasonLevels";
                case "seasonpoints": return "SeasonLevels";
                case "bonus": return "Bonus";
                default: return null;
            }
        }

        /// <summary>Card-back base for a bundle/chance slot: the shared
        /// basic back (UITK/CardBackBasic) with its badge sprites
        /// riding on it and an x1 quantity.</summary>
        public static VisualElement CardBack(params string[] badgeSprites)
        {
            var card = UITK.E("rwp-back");
            var back = Resources.Load<Sprite>("UITK/CardBackBasic");
            if (back != null)
                card.style.backgroundImage = new StyleBackground(back);
            var ids = new List<string>();
            if (badgeSprites != null)
                foreach (var s in badgeSprites)
                    if (!string.IsNullOrEmpty(s)) ids.Add("<sprite name=" + s + ">");
            if (ids.Count > 0)
                card.Add(UITK.RichText("rwp-badge", string.Join(" ", ids), 30));
            card.Add(UITK.Qty(1, "rwp-qty"));
            return card;
        }

        // A Card has a real id and draws as a card thumb; a sticker
        // loads its picture; the other types carry a resource id and a
        // count, rendered as the amount plus its art or sprite.
        public static Prize FromReward(Reward r)
        {
            if (r == null) return null;
            if (r.Card != null)
            {
                // A known card supplies the name. The level comes from the reward, unlike parsed
                // lines, which are always level 1.
                var card = Presenter.KnownCard((Card)r.Card);
                return new Prize
                {
                    Visual = UITK.CardThumb(card, r.Card.Level, "rwp-card"),
                    Label = card.Name
                };
            }

            var type = (r.Type ?? "").ToLowerInvariant();
            // A sticker whose id is unknown falls through to the currency path and is drawn with
            // the type "sticker" as its icon name.
            if (type == "sticker" && Presenter.TrySticker((int)r.Value, out var st))
            {
                var v = UITK.E("rwp-sticker");
                if (!string.IsNullOrEmpty(st.PictureURL))
                    UITK.LoadRemote(st.PictureURL, v);
                return new Prize
                {
                    Visual = v,
                    Label = string.IsNullOrEmpty(st.Name) ? T._(UR.Game.Screens.RewardsPreview.RewardsPreviewPresenter.StickerKey) : st.Name
                };
            }

            // Currency art falls back in order: baked reward card, then animated icon, then an
            // inline TextMesh Pro sprite named after the type. The last always yields an element.
            var icon = RewardCard(type) ?? RewardAnim.Element(type, r.Value, "rwp-cur-anim", true)
                // inline sprites are TMP <sprite name> tags
                ?? UITK.RichText("rwp-cur", "<sprite name=" + type + ">", 56);
            return new Prize { Visual = icon, Label = BradaRio.GetCleanNumber(r.Value), Komik = true };
        }

        /// <summary>Shows pre-localized prize lines; the presenter
        /// parses and splits them, appending the given extras.</summary>
        public static void ShowServerLines(string title, string sub,
            System.Collections.Generic.IEnumerable<string> lines,
            string actionLabel = null, System.Action action = null, params Extra[] extras)
        {
            var specs = new System.Collections.Generic.List<UR.Game.Screens.RewardsPreview.PrizeExtra>();
            if (extras != null)
                foreach (var e in extras)
                    specs.Add(e != null
                        ? new UR.Game.Screens.RewardsPreview.PrizeExtra {
                            Note = e.Note,
                            Lines = e.Lines,
                            Jackpot = e.Jackpot
                        }
                        : null);
            var shown = new List<Prize>();
            var parsed = Presenter.FromServerLines(lines, specs, Composition.ShortDrawLabels, out var rule);
            foreach (var l in parsed)
                shown.Add(ToPrize(l));
            // The rule sentence comes from the parsed lines. The footer card is never set on this
            // path.
            Show(title, sub, shown, actionLabel, action, rule);
        }

        public sealed class Prize
        {
            public VisualElement Visual;
            public string Label;
            /// <summary>Optional pinned line under the label.</summary>
            public string Tag;
            /// <summary>Pinned to the jackpot row with a badge, never
            /// among the regular cards.</summary>
            public bool Jackpot;
            /// <summary>Optional note under this prize's label.</summary>
            public string Note;
            /// <summary>Draws the label as a quantity in the komik
            /// font.</summary>
            public bool Komik;
        }

        /// <summary>Extra, already localized lines appended after a
        /// list's reward lines.</summary>
        public sealed class Extra
        {
            public string Note;
            public System.Collections.Generic.IEnumerable<string> Lines;
            public bool Jackpot;
        }

        /// <summary>ONE prize line, parsed by the presenter and drawn
        /// via UITK.</summary>
        public static Prize FromServerLine(string line)
        {
            return ToPrize(Presenter.ParseServerLine(line, Composition.ShortDrawLabels));
        }

        static Prize ToPrize(UR.Game.Screens.RewardsPreview.PrizeLine l)
        {
            switch (l.Kind)
            {
                case UR.Game.Screens.RewardsPreview.PrizeVisualKind.Card:
                    return new Prize
                    {
                        Visual = UITK.CardThumb(l.Card, 1, "rwp-card"),
                        Label = l.Label,
                        Tag = l.Tag
                    };
                case UR.Game.Screens.RewardsPreview.PrizeVisualKind.Draw:
                    {
                        // a card-back slot followed by the whole pool.
                        // Pool slots are level 1 cards.
                        var box = UITK.E("rwp-draw");
                        box.Add(CardBack());
                        var pool = UITK.E("rwp-pool");
                        foreach (var card in l.Pool)
                        {
                            var mini = UITK.CardThumb(card, 1, "rwp-mini");
                            mini.tooltip = card.Name;
                            // every pool card opens the game's card info.
                            var pc = card;
                            UITK.OnClick(mini, () => Presenter.OpenCardInfo(pc));
                            pool.Add(mini);
                        }
                        box.Add(pool);
                        return new Prize { Visual = box, Label = T._(l.LabelKey, l.LabelArg), Tag = l.Tag };
                    }
                case UR.Game.Screens.RewardsPreview.PrizeVisualKind.Currency:
                    return new Prize
                    {
                        Visual = RewardCard(l.Icons[0])
                            ?? RewardAnim.Element(l.Icons[0], l.Qty, "rwp-cur-anim", true)
                            ?? UITK.RichText("rwp-cur", "<sprite name=" + l.Icons[0] + ">", 56),
                        Label = BradaRio.GetCleanNumber(Mathf.Max(1, l.Qty)),
                        Komik = true,
                        Note = l.Note,
                        Tag = l.Tag
                    };
                default:
                    // The card back is built with an "x1" quantity. The query then overwrites its
                    // number label with the line's quantity when that label exists.
                    var icons = CardBack(l.Icons.ToArray());
                    var qty = icons.Q(null, "rwp-qty")?.Q<Label>(null, "qty-n");
                    if (qty != null) qty.text = BradaRio.GetCleanNumber(Mathf.Max(1, l.Qty));

                    var labelText = l.Label;
                    // When label keys are present, each key is localized and joined with the
                    // line's separator, replacing the plain label.
                    if (l.LabelKeys != null)
                    {
                        var parts = new List<string>();
                        foreach (var labelKey in l.LabelKeys)
                            parts.Add(T._(labelKey));
                        labelText = string.Join(l.LabelSeparator, parts);
                    }

                    return new Prize { Visual = icons, Label = labelText, Note = l.Note, Tag = l.Tag, Jackpot = l.Jackpot };
            }
        }

        public static void Hide()
        {
            // Hide can run before any Show, for example from back handling, so every step
            // tolerates a missing root, presenter or mount.
            if (root != null)
                root.style.display = DisplayStyle.None;
            presenter?.Closed();
            // Sheet-owned docking goes with the sheet.
            layerMount?.Unmount();
            if (root != null) { root.pickingMode = PickingMode.Ignore; }
        }

        static bool EnsureHost()
        {
            // reuse the host while its panel is still alive; otherwise
            // rebuild it against the screen's UI document.
            if (host != null && root != null && root.panel != null) return true;
            // Looks for the screen's own UI document: the shared "NewUIPanelSettings" panel, drawn
            // to screen rather than a render texture, with stylesheets already loaded. If none
            // matches, the UITK host lookup is the fallback. With neither, Show does nothing.
            var screenDoc = Object.FindObjectsOfType<UnityEngine.UIElements.UIDocument>()
                .FirstOrDefault(d => d.panelSettings != null && d.panelSettings.name == "NewUIPanelSettings"
                                     && d.panelSettings.targetTexture == null
                                     && d.rootVisualElement != null
                                     && d.rootVisualElement.styleSheets.count > 0)
                ?? UITK.FindScreenHostDocument();
            if (screenDoc == null) return false;
            if (host == null)
            {
                host = new GameObject("RewardsPreview");
                // The host survives scene loads. Later Shows only re-point its panel settings
                // instead of creating a second GameObject.
                Object.DontDestroyOnLoad(host);
                doc = host.AddComponent<UnityEngine.UIElements.UIDocument>();
            }
            doc.panelSettings = screenDoc.panelSettings;
            // Sorts above the screen document so the modal draws over it.
            doc.sortingOrder = 2900;   // the screen layer
            root = doc.rootVisualElement;
            if (root == null) return false;

            // a re-run drops the stale layer record first.
            layerMount?.Unmount();
            root.Clear();
            // The screen document's stylesheets are copied onto this root because it is a separate
            // document. Without them, none of the rwp- classes would have styles.
            for (var i = 0; i < screenDoc.rootVisualElement.styleSheets.count; i++)
                root.styleSheets.Add(screenDoc.rootVisualElement.styleSheets[i]);
            UR.Bootstrap.PlatformStyles.Add(root);
            root.AddToClassList("root");
            root.AddToClassList("rwp-root");

            // dim scrim; tapping it closes
            var scrim = UITK.E("rwp-scrim");
            // Pointer-down on the scrim closes the sheet without waiting for release.
            scrim.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(_ => Hide());
            root.Add(scrim);

            sheet = UITK.E("rwp-sheet ur-skin");
            Composition.MountSheet(sheet);
            UrSkin.Attach(sheet);   // UR font on the sheet text
            titleLbl = UITK.L("rwp-t komik");
            sheet.Add(titleLbl);
            subLbl = UITK.L("rwp-sub");
            sheet.Add(subLbl);
            sheet.Add(UITK.E("rwp-rule"));
            ruleLbl = UITK.L("rwp-chip komik");
            sheet.Add(ruleLbl);
            // pinned jackpot row above the prize grid; empty
            // (display:none) for lists that don't use one
            jackpotRow = UITK.E("rwp-jackrow");
            sheet.Add(jackpotRow);
            grid = UITK.E("rwp-grid");
            // a vertical scroller keeps every tile when they overflow.
            var gridScroll = new ScrollView(ScrollViewMode.Vertical);
            gridScroll.AddToClassList("rwp-grid-scroll");
            gridScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            gridScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            gridScroll.Add(grid);
            sheet.Add(gridScroll);
            footer = UITK.E("rwp-foot");
            sheet.Add(footer);
            sheet.Add(UITK.E("rwp-rule"));
            actions = UITK.E("rwp-acts");
            sheet.Add(actions);
            var x = UITK.CloseBtn(Hide);
            x.AddToClassList("rwp-x");
            sheet.Add(x);
            root.Add(sheet);

            root.style.display = DisplayStyle.None;
            return true;
        }

        sealed class RewardsPreviewData : UR.Game.Screens.RewardsPreview.IRewardsPreviewData
        {
            public bool TryCard(int id, out Card card)
            {
                card = null;
                // Reports not found while the card database is not loaded yet.
                return CardsDB.Instance != null && CardsDB.Instance.CollectionCards.TryGetValue(id, out card);
            }

            public bool TrySticker(int id, out Sticker sticker)
            {
                return StickerzHandler.Stickers.TryGetValue(id, out sticker);
            }
        }

        sealed class RewardsPreviewHost : UR.Game.Screens.RewardsPreview.IRewardsPreviewHost
        {
            public void Hide()
            {
                RewardsPreview.Hide();
            }

            public void ShowCardInfo(Card card)
            {
                global::InfoCardView.Instance.ShowCardInfos(card, "#infos", 1, "", false);
            }
        }
    }
}
