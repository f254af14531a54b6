using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.Formats
{
    /// <summary>Shell state only — formats, index, pin — plus the hosted-filter transitions.</summary>
    public sealed class FormatsPresenter : IDisposable
    {
        public static readonly string AllowedInKey = T._TAG("Allowed in {0}");
        public List<DeckFormat> Formats { get; private set; }
        public int Index { get; private set; }
        public bool Pin { get; private set; }

        /// <summary>Fires whenever the restriction list, the selection or the pin changes.</summary>
        public event Action<FormatsChange> Changed;

        readonly IFormatsHost host;

        public FormatsPresenter(IFormatsHost host) { this.host = host ?? throw new ArgumentNullException(nameof(host)); }

        /// <summary>
        /// With no list loaded, reads fall back to the host's unrestricted format.
        /// </summary>
        public DeckFormat Current => Formats != null && Formats.Count > 0 ? Formats[Index] : host.NoRestrictions();

        /// <summary>
        /// Reload the list: refetch, put No Restrictions first, and keep the selection
        /// while it is still in range.
        /// </summary>
        public void Reload()
        {
            Raise(FormatsChange.Loading);
            host.LoadFormats(f =>
            {
                Take(f);
                Raise(FormatsChange.Loaded);
                RefreshFilterButton();
            });
        }

        public void EnsureLoaded(Action onLoaded)
        {
            if (Formats != null) { onLoaded?.Invoke(); return; }
            host.LoadFormats(f =>
            {
                Take(f);
                onLoaded?.Invoke();
            });
        }

        void Take(List<DeckFormat> f)
        {
            Formats = f;
            // The host's list is changed in place; index 0 is always No Restrictions.
            Formats.Insert(0, host.NoRestrictions());
            // An out-of-range selection resets to 0; a valid one survives the reload.
            if (Index < 0 || Index >= Formats.Count) Index = 0;
        }

        public void SetIndex(int index)
        {
            // Clamped into range; with no list loaded it is 0.
            Index = Formats == null ? 0 : Math.Max(0, Math.Min(index, Formats.Count - 1));
            RefreshFilterButton();
        }

        /// <summary>The reset to No Restrictions.</summary>
        public void ResetFilterButton()
        {
            Index = 0;
            if (!host.HasFilterButton) return;
            host.ResetFilterButton();
        }

        /// <summary>Labels the shell's format filter button from the selected format.</summary>
        public void RefreshFilterButton()
        {
            if (!host.HasFilterButton) return;
            // With no list loaded, Current falls back to the host's unrestricted format.
            var f = Current;
            // Index 0 passes no label key, so the button shows the plain name instead of "Allowed
            // in".
            host.SetFilterButton(Index == 0 ? null : AllowedInKey, f.Name, host.EditingDeck, f.Valid);
        }

        public void Previous()
        {
            Index--;
            // Wraps to the last format; needs a loaded list.
            if (Index < 0) Index = Formats.Count - 1;
            Raise(FormatsChange.Format);
            RefreshFilterButton();
            RefreshPinned();
            host.ApplyFilters();
        }

        public void Next()
        {
            Index++;
            if (Index >= Formats.Count) Index = 0;
            Raise(FormatsChange.Format);
            RefreshFilterButton();
            // Unlike Previous, the pinned name is set even when unpinned.
            host.SetPinnedName(Current.Name);
            RefreshPinned();
            host.ApplyFilters();
        }

        public void TogglePin()
        {
            Pin = !Pin;
            Raise(FormatsChange.Pin);
            RefreshPinned();
            if (!Pin) HideCheckers();
            host.ApplyFilters();
        }

        public void RefreshPinned()
        {
            if (!host.HasPinnedGroup) return;

            host.SetPinnedVisible(Pin);
            if (!Pin) return;
            host.SetPinnedName(Current.Name);
            // Cleared first so an error from the previous format cannot linger.
            host.SetPinnedError(false);

            if (host.EditingDeck)
            {
                var found = false;
                foreach (var c in Current.Criterias)
                    if (!c.IsDeckGood(host.EditedDeck))
                        found = true;
                host.SetPinnedError(found);
                // The deck lines are checked only outside the editor.
                return;
            }

            if (host.DecksLoaded) host.CheckDeckLines(Current.Criterias);
        }

        /// <summary>True when deck changes would be lost by switching the restriction — the deck-list confirm prompt.</summary>
        public bool WarnUnsaved => host.UnsavedChanges;

        /// <summary>The pinned-format verdict for a criterion: true for each criterion the edited
        /// deck passes, false for one it fails, null when no deck is edited (nothing was checked).</summary>
        public bool? CriterionMet(Criteria c)
        {
            if (!host.EditingDeck) return null;
            return c.IsDeckGood(host.EditedDeck);
        }

        void HideCheckers()
        {
            if (host.DecksLoaded) host.HideDeckCheckers();
        }

        /// <summary>Filters a card list by the selected format's criteria.</summary>
        public void FilterCards(List<CardInCollection> filteredCards)
        {
            // Criteria filter the list in place, one after another, so the result must pass all of
            // them.
            foreach (var c in Current.Criterias) c.FilterCards(filteredCards);
        }

        /// <summary>The state LINE.</summary>
        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("formats=").Append(Formats == null ? "-" : Formats.Count.ToString());
            sb.Append(";index=").Append(Index).Append(";pin=").Append(Pin);
            return sb.ToString();
        }

        void Raise(FormatsChange c) => Changed?.Invoke(c);
        public void Dispose() { Changed = null; }
    }
}
