/*
 * Drives a rewards calendar screen. Show reads the background and the day list from the services,
 * then rebuilds the shared days list in the callback and raises Changed. Tap sends a cell either
 * to the claimed-rewards display or to a claim. The unclaimed flag is cleared on every Show and
 * raised again only when some loaded day is available and unclaimed. A successful claim reruns
 * Show before the new rewards are shown, so the grid reloads from the services.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.RewardsCalendar
{
    public sealed class RewardsCalendarPresenter : IDisposable
    {
        public bool Loading { get; private set; }
        public string BackgroundUrl { get; private set; }
        public IReadOnlyList<RewardsCalendarDay> Days => days;

        public event Action<CalendarChange> Changed;

        private readonly IRewardsCalendarServices services;
        private readonly List<RewardsCalendarDay> days = new List<RewardsCalendarDay>();

        public RewardsCalendarPresenter(IRewardsCalendarServices services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            this.services = services;
        }

        /// <summary>Cell state class: claimed | avail (available, unclaimed) | locked.</summary>
        public static string State(RewardsCalendarDay day)
        {
            // Claimed wins over Available: a day that is both claimed and available yields
            // "claimed".
            return day.Claimed ? "claimed" : (day.Available ? "avail" : "locked");
        }

        /// <summary>Open: start loading and read the calendar.</summary>
        public void Show()
        {
            Loading = true;
            BackgroundUrl = services.BackgroundUrl;
            Changed?.Invoke(CalendarChange.Opened);
            // Reset before the fetch; the callback sets it back to true, once per available
            // unclaimed day.
            services.SetHasUnclaimed(false);
            services.GetCalendar(list =>
            {
                Loading = false;
                days.Clear();
                if (list != null)
                {
                    days.AddRange(list);
                }

                // An empty or null answer still notifies the view but skips the home notification
                // refresh.
                if (days.Count == 0)
                {
                    Changed?.Invoke(CalendarChange.Days);
                    return;
                }

                foreach (var d in days)
                {
                    if (d.Available && !d.Claimed)
                    {
                        services.SetHasUnclaimed(true);
                    }
                }

                Changed?.Invoke(CalendarChange.Days);
                services.RefreshHomeNotification();
            });
        }

        /// <summary>A cell tap: an already-claimed day shows what it gave (no request), an available
        /// one claims it and shows the new reward then refreshes; anything else does nothing.</summary>
        public void Tap(RewardsCalendarDay day)
        {
            // Availability is checked first, so a claimed day that is not available does nothing.
            if (!day.Available)
            {
                return;
            }

            if (day.Claimed)
            {
                services.ShowClaimedRewards(day.Rewards);
                return;
            }

            services.Claim(day, rewards =>
            {
                // Reloads the calendar first, so the claimed day's new state is fetched before the
                // rewards are shown.
                Show();
                services.ShowNewRewards(rewards);
            });
        }

        /// <summary>Test oracle: loading flag and each cell's state class, one comparable line.</summary>
        public string Snapshot()
        {
            var s = new StringBuilder();
            // Days from the last load stay until the callback clears them, so right after a claim
            // this can read "loading claimed avail locked".
            s.Append(Loading ? "loading" : "days=" + days.Count);
            foreach (var d in days)
            {
                s.Append(' ').Append(State(d));
            }

            return s.ToString();
        }

        public void Dispose()
        {
            Changed = null;
        }
    }
}
