/*
 * Builds the content of a currency info modal and carries out the button the player presses. Each
 * Show method calls Begin to reset the kind, the title and description keys and the button list.
 * It may then add one primary button picked from the service flags, and finishes with End, which
 * appends Ok and raises Opened. Press raises Hidden and passes any action other than Ok to the
 * services. Snapshot turns the current content into one text line.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.CurrencyTooltip {
    /// <summary>One button of the modal's row: the dictionary key, which styling to use, and what it does.</summary>
    public struct TooltipButton {
        public string LabelKey;
        public bool Primary;
        public TooltipAction Action;

        public TooltipButton(string labelKey, bool primary, TooltipAction action) {
            this.LabelKey = labelKey;
            this.Primary = primary;
            this.Action = action;
        }
    }

    /// <summary>
    /// Builds the modal's content per currency and carries out the chosen button; showing another currency
    /// replaces the current content.
    /// </summary>
    public sealed class CurrencyTooltipPresenter : IDisposable {
        private readonly ICurrencyTooltipServices services;

        public TooltipKind Kind { get; private set; }

        /// <summary>Title and description keys (dictionary keys).</summary>
        public string TitleKey { get; private set; } = "";
        public string DescKey { get; private set; } = "";

        /// <summary>The buttons in row order.</summary>
        public IReadOnlyList<TooltipButton> Buttons {
            get { return this.buttons; }
        }

        /// <summary>XP read when the XP modal is shown.</summary>
        public int XpCurrent { get; private set; }
        public int XpMax { get; private set; }

        public event Action<TooltipChange> Changed;

        private readonly List<TooltipButton> buttons = new List<TooltipButton>();

        public CurrencyTooltipPresenter(ICurrencyTooltipServices services) {
            // A null services object fails at construction rather than at the first Show or Press.
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>
        /// Every modal ends with an Ok button; a primary button comes before it when a destination is available.
        /// </summary>
        public void ShowClintz() {
            this.Begin(TooltipKind.Clintz, T._TAG("Clintz"),
                T._TAG("Clintz are the game's main currency. Use them to buy and sell characters on the market."));
            // Site links win over the in-game market. Otherwise the market button appears only
            // when home is available and the market is not already open; for example HomeAvailable
            // true with MarketOpen true gives only the Ok button.
            if (this.services.SiteLinks) {
                this.buttons.Add(new TooltipButton(T._TAG("Open the market"), true, TooltipAction.OpenSiteMarket));
            } else if (this.services.HomeAvailable && !this.services.MarketOpen) {
                this.buttons.Add(new TooltipButton(T._TAG("Open the market"), true, TooltipAction.OpenMarket));
            }
            this.End();
        }

        public void ShowCredits() {
            this.Begin(TooltipKind.Credits, T._TAG("Credits"),
                T._TAG("Credits are the premium currency. Use them to open packs and unlock exclusive offers."));
            if (this.services.SiteLinks) {
                this.buttons.Add(new TooltipButton(T._TAG("Open the shop"), true, TooltipAction.OpenSiteShop));
            } else if (this.services.HomeAvailable) {
                // When the shop is already open, the primary button leads to the credits offers
                // instead of opening the shop again.
                bool shopOpen = this.services.ShopOpen;
                this.buttons.Add(shopOpen
                    ? new TooltipButton(T._TAG("Credits offers"), true, TooltipAction.CreditsOffers)
                    : new TooltipButton(T._TAG("Open the shop"), true, TooltipAction.OpenShop));
            }
            this.End();
        }

        public void ShowXP() {
            this.Begin(TooltipKind.XP, T._TAG("XP reserve"),
                T._TAG("XP is the resource used to level up your characters.\nIf you do not have enough XP left in your reserve, you can level up your characters with clintz.\nTo earn XP, just play and the XP gauge fills up.\nThe XP gauge has a limit, and that limit rises every time you reach the next level.\nThe limit can also be raised through Clubz bonuses."));
            // The XP values are read once when the modal opens and are not refreshed while it
            // stays up. Begin does not reset them, so they keep old values under other kinds, and
            // Snapshot prints them only for XP.
            this.XpCurrent = this.services.XpCurrent;
            this.XpMax = this.services.XpMax;
            this.End();
        }

        private void Begin(TooltipKind kind, string title, string desc) {
            this.Kind = kind;
            this.TitleKey = title;
            this.DescKey = desc;
            // Clearing here makes each Show replace the previous buttons instead of adding to
            // them, so Begin must run before any button is added.
            this.buttons.Clear();
        }

        private void End() {
            // Appending Ok here keeps it the last, non-primary button, after any primary one.
            this.buttons.Add(new TooltipButton(T._TAG("Ok"), false, TooltipAction.Ok));
            this.Changed?.Invoke(TooltipChange.Opened);
        }

        /// <summary>Hides the modal, then runs the action unless it is Ok.</summary>
        public void Press(TooltipAction action) {
            // Hidden is raised before the action runs, so listeners see the modal close before
            // whatever the service does next.
            this.Changed?.Invoke(TooltipChange.Hidden);
            if (action != TooltipAction.Ok) {
                this.services.Run(action);
            }
        }

        public string Snapshot() {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // The line reads kind, quoted title, then each button's action, with "*" marking the
            // primary one. For example, credits with the shop open give "Credits '…'
            // [CreditsOffers*] [Ok]".
            s.Append(this.Kind).Append(" '").Append(this.TitleKey).Append('\'');
            foreach (TooltipButton b in this.buttons) {
                s.Append(" [").Append(b.Action).Append(b.Primary ? "*" : "").Append(']');
            }
            if (this.Kind == TooltipKind.XP) {
                s.Append(" xp=").Append(this.XpCurrent).Append('/').Append(this.XpMax);
            }
            return s.ToString();
        }

        public void Dispose() {
            // Only the Changed subscribers are dropped; the services object is left untouched.
            this.Changed = null;
        }
    }
}
