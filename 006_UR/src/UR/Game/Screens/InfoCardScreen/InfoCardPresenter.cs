/*
 * Holds the info-card modal's state (card, level, state string, tab, owned section and showcase)
 * and reports each change through Changed with flags telling the view what to redraw. Show bumps a
 * token, plays an opening sound and requests card data; only when that data arrives while the host
 * is still showing and the token is unchanged does it set the card, work out level and state,
 * choose a tab from the redirect and request the showcase. SetLevelState reads Card, so it needs
 * the card loaded, and PrevLevel and NextLevel return early until then. Dispose drops all
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.InfoCardScreen
{
    public sealed class InfoCardCapabilities
    {
        public bool SiteEnter;
        public bool WideModal;
    }

    /// <summary>
    /// The info-card modal.
    /// </summary>
    public sealed class InfoCardPresenter : IDisposable
    {
        readonly IInfoCardData data;
        readonly IInfoCardHost host;
        /// <summary>
        /// Counts Show calls; each data-load continuation compares the value it captured against
        /// this, so only the latest Show's load is applied.
        /// </summary>
        int showToken;

        public Card Card { get; private set; }
        public int Level { get; set; }
        public string State { get; set; } = "";

        public const string TabInfos = "infos";
        public const string TabOwned = "owned";
        public const string TabMarket = "market";
        public const string TabStory = "story";

        public string Tab { get; set; } = TabInfos;
        public string OwnedSection { get; set; } = "";
        public List<ShowcaseItem> Showcase { get; set; } = new();
        public InfoCardCapabilities Capabilities { get; set; } = new();

        public int Serial { get; set; }

        public event Action<InfoCardChange> Changed;

        public bool RiftMode { get; private set; }

        public InfoCardPresenter(IInfoCardData data, IInfoCardHost host)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>Open, reset and start the data chain. The sound plays at
        /// once; the rest waits on the card data, and the continuation checks
        /// that the modal is still showing.</summary>
        public void Show(Card c, string redirect, int level, string state, bool riftMode)
        {
            int token = ++showToken;
            RiftMode = riftMode;
            // Serial and the owned section are cleared right away, before the data arrives, so
            // values from the previously shown card do not carry over.
            Serial = 0;
            OwnedSection = "";

            data.PlaySfx(OpenSound(c, state));
            Changed?.Invoke(InfoCardChange.Opened);

            data.LoadCardData(c, () =>
            {
                // The modal may have closed, or been shown again, while the data loaded; the continuation then stops.
                if (!host.Showing || token != showToken)
                    return;

                Card = c;
                SetLevelState(level, state);
                Changed?.Invoke(InfoCardChange.CardLoaded);

                // The tab is chosen only after CardLoaded is raised, so CardLoaded listeners still
                // see the previous tab; the Tabs and Body flags raised below follow the new one.
                Tab = RedirectTab(redirect, c);

                // The showcase may arrive later; it is stored either way but redraws the body only
                // when the modal is showing on the owned tab at that moment.
                data.GetShowcase(s =>
                {
                    // A null result becomes an empty list, so Showcase is never null after this
                    // callback.
                    Showcase = s ?? new List<ShowcaseItem>();

                    if (host.Showing && Tab == TabOwned)
                        Changed?.Invoke(InfoCardChange.Body);
                });

                Changed?.Invoke(InfoCardChange.Tabs | InfoCardChange.Body);
            });
        }

        /// <summary>
        /// The XP reserve pays first, and the remainder is converted at clintzFor100Xp per 100.
        /// Example: baseCost 250, reserve 100, rate 40 gives xpCost 100 and (150 × 40) / 100 = 60.
        /// The product is integer math before the float division, and Math.Round rounds halves to
        /// even, so 30 × 15 / 100 = 4.5 becomes 4.
        /// </summary>
        public static int EvoClintzCost(int baseCost, int reserveXp, int clintzFor100Xp, out int xpCost)
        {
            xpCost = Math.Min(baseCost, reserveXp);
            return (int)Math.Round((baseCost - xpCost) * clintzFor100Xp / 100f);
        }

        /// <summary>
        /// Crystal rarity is checked first, so a crystal card in state "i" still gets "reveal_cr"
        /// rather than the immortal sound.
        /// </summary>
        public static string OpenSound(Card c, string state)
        {
            if (c.Rarity == RarityConfig.RARITIES.CRYSTAL)
                return state == "p" ? "reveal_cr_p" : "reveal_cr";

            if (state == "rp")
                return "reveal_mt";

            if (state == "i")
                return "reveal_immortal_epic";

            return "card_sheet_open";
        }

        /// <summary>"#owned" opens the owned tab when the player has copies,
        /// "#market" the market; anything else opens the info tab.</summary>
        public static string RedirectTab(string redirect, Card c)
        {
            switch (redirect)
            {
                case "#owned":
                    return c.CollectionData.TotalOwned > 0 ? TabOwned : TabInfos;
                case "#market":
                    return TabMarket;
            }

            return TabInfos;
        }

        /// <summary>
        /// A positive level is taken with the given state. Otherwise an owned card uses its highest
        /// owned state and that state's highest level, and an unowned card uses LevelMin with an
        /// empty state. If the result is still zero or less, for example when an owned lookup
        /// returns 0, LevelMax is used.
        /// </summary>
        public void SetLevelState(int level, string state)
        {
            if (level > 0)
            {
                Level = level;
                State = state ?? "";
            }
            else if (Card.CollectionData.TotalOwned > 0)
            {
                State = Card.CollectionData.GetHighestStateOwned();
                Level = Card.CollectionData.GetHighestOwnedForState(State);
            }
            else
            {
                State = "";
                Level = Card.LevelMin;
            }

            if (Level <= 0)
                Level = Card.LevelMax;
        }

        /// <summary>Steps the level down, wrapping from the minimum to the maximum.</summary>
        public void PrevLevel()
        {
            if (Card == null)
                return;

            // Wraps at the bottom: with LevelMin 1 and LevelMax 5, level 1 steps to 5. On the info
            // tab only the level is redrawn; on other tabs the whole body is.
            Level = Level > Card.LevelMin ? Level - 1 : Card.LevelMax;
            Changed?.Invoke(Tab == TabInfos ? InfoCardChange.Level : InfoCardChange.Body);
        }

        public void NextLevel()
        {
            if (Card == null)
                return;

            // Wraps at the top: with LevelMin 1 and LevelMax 5, level 5 steps to 1.
            Level = Level < Card.LevelMax ? Level + 1 : Card.LevelMin;
            Changed?.Invoke(Tab == TabInfos ? InfoCardChange.Level : InfoCardChange.Body);
        }
        public int OwnedCount => Card == null || Card.CollectionData == null ? 0 : Card.CollectionData.TotalOwned;

        public bool OwnedTabShown => OwnedCount > 0;

        public bool StoryTabShown => Card != null && !string.IsNullOrEmpty(Card.Biography);

        public void SelectTab(string key, bool force = false)
        {
            // Choosing the open tab again does nothing unless force is set, which raises the
            // redraw anyway.
            if (!force && Tab == key)
                return;

            Tab = key;
            OwnedSection = "";

            Changed?.Invoke(InfoCardChange.Tabs | InfoCardChange.Body | InfoCardChange.ScrollTop);
        }

        /// <summary>Moves off a tab the current card can no longer show.</summary>
        public void NormalizeTab()
        {
            // An owned tab with no copies falls back to the market tab, not the info tab. No
            // change is raised here, so the caller must redraw.
            if (Tab == TabOwned)
            {
                if (Card == null || Card.CollectionData.TotalOwned <= 0)
                    Tab = TabMarket;
            }

            if (Tab == TabStory)
            {
                if (Card == null || string.IsNullOrEmpty(Card.Biography))
                    Tab = TabInfos;
            }
        }

        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("card=").Append(Card != null ? Card.ID.ToString() : "-");
            sb.Append(" level=").Append(Level);
            sb.Append(" state=").Append(State);
            sb.Append(" tab=").Append(Tab);
            sb.Append(" section=").Append(OwnedSection);
            sb.Append(" rift=").Append(RiftMode);
            sb.Append(" serial=").Append(Serial);
            return sb.ToString();
        }

        /// <summary>
        /// Later continuations from pending loads find no subscribers to notify.
        /// </summary>
        public void Dispose() => Changed = null;
    }
}
