using System;
using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.BackButton
{
    /// <summary>
    /// Back button: a stack of callers, each with its callback and escape priority.
    /// </summary>
    public sealed class BackButtonPresenter
    {
        public bool Visible { get { return entries.Count > 0; } }
        public int Count { get { return entries.Count; } }
        private readonly IBackButtonHost host;

        public event Action Changed;

        private readonly Dictionary<object, Entry> entries = new Dictionary<object, Entry>();

        public BackButtonPresenter(IBackButtonHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>Show: re-register and put back at the top of the stack, raising the escape priority.</summary>
        public void Show(object caller, Action onBack)
        {
            // Re-showing the same caller drops its old entry first, so it moves to the top with a
            // fresh priority; its old priority is unregistered with the host.
            if (entries.ContainsKey(caller))
            {
                host.UnregisterEscape(entries[caller].Priority);
                entries.Remove(caller);
            }
            // One above the host's highest, so the latest caller always wins escape.
            var priority = host.HighestEscapePriority + 1;
            entries.Add(caller, new Entry { OnBack = onBack, Priority = priority });
            host.RegisterEscape(priority);
            if (Changed != null) Changed();
        }

        /// <summary>Hide: unregister and return the priority.</summary>
        public void Hide(object caller)
        {
            if (entries.ContainsKey(caller))
            {
                host.UnregisterEscape(entries[caller].Priority);
                entries.Remove(caller);
            }
            // Listeners are told even when the caller was not registered.
            if (Changed != null) Changed();
        }

        /// <summary>Back: the callback of the topmost entry.</summary>
        public void Back()
        {
            // Runs only the highest priority entry's callback and leaves the entry in place; the
            // caller hides itself.
            if (entries.Count > 0) entries.Values.OrderBy(e => e.Priority).Last().OnBack();
        }

        public string Snapshot()
        {
            return "visible=" + (Visible ? 1 : 0) + " priorities="
                + string.Join(",", entries.Values.Select(e => e.Priority));
        }

        private struct Entry { public Action OnBack; public int Priority; }
    }
}
