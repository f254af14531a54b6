using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.SmallMenu
{
    public sealed class MenuRow
    {
        public MenuItem Item;
        public string Label;
        public string Variant;
        public bool Enabled;
        public bool Dot;
    }

    /// <summary>What the host permits beyond the common screen set: whether the menu
    /// offers Quit at all.</summary>
    public sealed class SmallMenuCapabilities
    {
        public bool OffersQuit;
    }

    /// <summary>
    /// Every decision the context menu made of its own: what exists, what is
    /// reachable, and what badge it owes (constitution 15). The view draws it.
    /// </summary>
    public sealed class SmallMenuPresenter : IDisposable
    {
        // One open at a time: any Show() — including one that lands during the close
        // animation — moves the generation on, so an answer that arrives afterwards
        // cannot light a badge on rows that are no longer the ones on screen.
        private int generation;
        private readonly ISmallMenuHost host;
        private readonly SmallMenuCapabilities caps;

        public event Action<SmallMenuChange> Changed;

        private readonly List<MenuRow> rows = new List<MenuRow>();
        private readonly List<MenuRow> quitRows = new List<MenuRow>();
        public IReadOnlyList<MenuRow> Rows => rows;
        public IReadOnlyList<MenuRow> QuitRows => quitRows;

        public SmallMenuPresenter(ISmallMenuHost host, SmallMenuCapabilities caps)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            // A null caps object means no Quit row is ever offered.
            this.caps = caps ?? new SmallMenuCapabilities();
        }

        /// <summary>
        /// Builds the rows the desktop shows NOW, and asks two questions the menu
        /// cannot answer for itself. Rebuilt on every open, so a new Blood or a
        /// finished Mission appears without restarting the game.
        /// </summary>
        public void Show()
        {
            // Each open takes a new generation. Rows from an earlier open are already cleared, so
            // any late answer is tied to an older gen and is ignored.
            var gen = ++generation;
            rows.Clear();
            quitRows.Clear();

            // All seven rows are always here, lit or not
            var missions = Row(MenuItem.Missions, T._TAG("Missions"), "", host.Unlocked(MenuGate.Missions), host.MissionsBusy);
            Row(MenuItem.Collection, T._TAG("Collection"), "", host.Unlocked(MenuGate.Collection), false);
            Row(MenuItem.Market, T._TAG("Market"), "", host.Unlocked(MenuGate.Market), false);
            Row(MenuItem.Hub, T._TAG("The Hub"), "", host.HubOpen || host.Unlocked(MenuGate.Hub), host.HubNew);
            Row(MenuItem.Community, T._TAG("Community"), "", host.Unlocked(MenuGate.Spot), host.WarRunning);
            var shop = Row(MenuItem.Shop, T._TAG("Shop"), "", host.Unlocked(MenuGate.Shop), false);
            Row(MenuItem.Settings, T._TAG("Settings"), "settings", true, false);

            // The host decides whether this menu is quittable at all, and it is
            // never offered during a fight or a rift.
            if (caps.OffersQuit && !host.InFightOrRift)
                quitRows.Add(new MenuRow { Item = MenuItem.BackToDesktop, Label = T._TAG("Back to desktop"), Variant = "danger", Enabled = true });

            // These readings ride the wire, and a late answer must not light a badge
            // on the wrong rows. The dots are questions the menu owes and the host
            // answers — the presenter holds the row each question belongs to, the
            // view draws the dot.
            host.LoadMissionsUnclaimed(unclaimed => { if (unclaimed) LightDot(gen, missions); });
            // The new-Bloods dot is set synchronously. The promo gauge dot arrives only through a
            // callback and may come later or never.
            if (host.ShowNewBloods) shop.Dot = true;
            host.LoadPromoGauge(promo => { if (promo) LightDot(gen, shop); });

            Changed?.Invoke(SmallMenuChange.Rows);
        }

        /// <summary>The one place a row is made, so every row records the same.</summary>
        private MenuRow Row(MenuItem item, string label, string variant, bool enabled, bool dot)
        {
            var r = new MenuRow { Item = item, Label = label, Variant = variant, Enabled = enabled, Dot = dot };
            rows.Add(r);
            return r;
        }

        /// <summary>An answer reaches the presenter through the host's callback, and by
        /// then the rows may belong to another open — or to none.</summary>
        private void LightDot(int gen, MenuRow row)
        {
            if (gen != generation) return;
            row.Dot = true;
            Changed?.Invoke(SmallMenuChange.Dots);
        }

        /// <summary>
        /// The verbs say what they open, and shutting the menu is part of the pick.
        /// </summary>
        public void Pick(MenuItem item)
        {
            if (item == MenuItem.BackToDesktop)
            {
                // Quit is no navigation — it makes the confirm prompt that asks
                // "if we're sure" — and the real quit runs when THAT is approved.
                Hide();
                host.PromptQuit();
            }
            else
            {
                host.Navigate(item);
                Hide();
            }
        }

        public void Hide() => Changed?.Invoke(SmallMenuChange.Closing);

        /// <summary>A comparable string of what the menu built — logged on real paints only (Constitution 15).</summary>
        public string Snapshot()
        {
            var b = new StringBuilder();
            foreach (var r in rows) Append(b, r);
            b.Append("quit=");
            foreach (var r in quitRows) Append(b, r);
            return b.ToString();
        }

        private static void Append(StringBuilder sb, MenuRow r)
        {
            sb.Append(r.Item).Append(r.Enabled ? "" : "(locked)").Append(r.Dot ? "*" : "").Append(';');
        }

        public void Dispose()
        {
            Changed = null;
            // Moving the generation on means any callback still pending fails the gen check in
            // LightDot.
            generation++;   // an answer that lands after this, lands on no one
        }
    }
}
