using System;
using System.Collections.Generic;
using UnityEngine;

namespace UR.Game.Screens.HomeToast
{
    /// <summary>One flash toast: a greeting the player reads and dismisses at their own pace,
    /// or — given an action — one that fires that action when acted on.
    /// Wave entries may FOLD: a wave arriving while its flash is on screen — or still
    /// waiting in the queue — is counted into that same entry instead of a new pop-up.</summary>
    public sealed class ToastEntry
    {
        public string TextKey, TextLiteral;
        public object[] Args = new object[0];
        public string Prefix = "";
        public string ActionLabel;
        public bool ActionIsKey;
        public Action OnAction, OnDone;
        public bool Sticky, Confetti;
        public int Waves;
        public string FirstName;
    }

    /// <summary>The flash-toast model: one slot on screen, the rest queued, and the folding rule
    /// for waves arriving while one is still showing or queued. Nothing here knows about the
    /// view: <see cref="IHomeToastHost"/> is the whole of what the shell says back.</summary>
    public sealed class HomeToastPresenter : IDisposable
    {
        /// <summary>A flash toast, in milliseconds.</summary>
        public const int DisplayMs = 4500;

        /// <summary>The fade-out, in milliseconds.</summary>
        public const int FadeOutMs = 240;

        /// <summary>
        /// Evaluated once when the type loads.
        /// </summary>
        public static readonly string OkKey = T._TAG("Ok");
        readonly IHomeToastHost host;
        readonly Queue<ToastEntry> queue = new Queue<ToastEntry>();
        /// <summary>
        /// False until the host calls Ready; until then Push only queues.
        /// </summary>
        bool ready;
        /// <summary>
        /// Holds the dismissed toast's OnDone until TakeDismissedDone collects it, so it runs once
        /// and only after the fade starts.
        /// </summary>
        Action dismissedDone;
        /// <summary>True from Dismiss until Hidden: a toast pushed during the fade waits for Hidden.</summary>
        bool fading;

        public HomeToastPresenter(IHomeToastHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public bool Showing { get; private set; }
        public ToastEntry Current { get; private set; }

        /// <summary>How many are waiting behind the one showing — read by the snapshot.</summary>
        public int Queued { get { return queue.Count; } }

        public event Action<HomeToastChange> Changed;

        /// <summary>New pop-ups hold until the host is ready.</summary>
        public void Ready()
        {
            ready = true;
            if (queue.Count > 0 && !Showing) Next();
        }

        /// <summary>Level up: a sticky celebration with confetti, offering the reward claim when
        /// there is one.</summary>
        public void LevelUp(int newLevel, Action onDone, Action onClaim)
        {
            host.LevelUpScreenView();
            Push(new ToastEntry {
                Prefix = " ", TextKey = T._TAG("Level {0} reached!"), Args = new object[] { newLevel },
                ActionLabel = onClaim != null ? T._TAG("Claim reward") : null, ActionIsKey = true,
                OnAction = onClaim, OnDone = onDone,
                Sticky = true, Confetti = true
            });
        }

        /// <summary>Grade up: a plain toast — the queue runs once it fades or is dismissed.</summary>
        public void GradeUp(string newGrade, Action onDone)
            => Push(new ToastEntry { Prefix = " ", TextKey = T._TAG("New grade: {0}"), Args = new object[] { newGrade }, OnDone = onDone });

        /// <summary>Urbanniversary: a plain toast.</summary>
        public void Urbanniversary(Action onDone)
            => Push(new ToastEntry { Prefix = " ", TextKey = T._TAG("Happy Urbanniversary!"), OnDone = onDone });

        public void Toast(string text) => Push(new ToastEntry { TextLiteral = text });
        public void ActionToast(string text, string actionLabel, Action onAction) => Push(new ToastEntry { TextLiteral = text, ActionLabel = actionLabel, OnAction = onAction });

        /// <summary>A wave lands: on the showing flash, into the queued wave flash, or a new one.</summary>
        public void Wave(string senderName, int senderID)
        {
            // Only a showing wave flash can absorb the wave; any other showing toast sends it on
            // to the queue search.
            var target = Showing && Current != null && Current.Waves > 0 ? Current : null;
            // Folds into the first queued wave entry, so at most one wave flash builds up waiting.
            if (target == null) foreach (var e in queue) if (e.Waves > 0) { target = e; break; }

            if (target == null)
            {
                Push(new ToastEntry
                {
                    Prefix = " ", TextKey = T._TAG("{0} waves at you"), Args = new object[] { senderName },
                    ActionLabel = T._TAG("See profile"), ActionIsKey = true, OnAction = () => host.ShowProfileById(senderID),
                    Waves = 1, FirstName = senderName
                });
                return;
            }

            target.Waves++;
            target.TextKey = T._TAG("{0} and {1} others wave at you");
            // Example: a third wave with FirstName "Ana" gives Waves 3 and the args ("Ana", 2),
            // read as "Ana and 2 others". The action still opens only the first sender's profile.
            target.Args = new object[] { target.FirstName, target.Waves - 1 };
            // A queued target needs no event; its new text is read when it is shown.
            if (ReferenceEquals(target, Current)) Raise(HomeToastChange.Folded);
        }

        void Push(ToastEntry entry)
        {
            queue.Enqueue(entry);
            // Only one toast shows at a time; later ones wait until Hidden advances the queue.
            if (ready && !Showing && !fading) Next();
        }

        void Next()
        {
            if (queue.Count == 0) return;
            Current = queue.Dequeue();
            Showing = true;
            Raise(HomeToastChange.Shown);
        }

        /// <summary>The OK button: leave the toast as a user dismissal, then run the entry's action.</summary>
        public void Act()
        {
            // Read before Dismiss, which clears Current.
            var onAction = Current?.OnAction;
            Dismiss();
            // Runs after the dismissal is raised, so an action that pushes a new toast queues
            // behind the closing one.
            onAction?.Invoke();
        }

        public void Dismiss()
        {
            // Repeated dismissals (button and timeout together) are ignored after the first.
            if (!Showing) return;
            Showing = false;
            fading = true;
            dismissedDone = Current?.OnDone;
            Current = null;
            Raise(HomeToastChange.Dismissing);
        }

        /// <summary>The done callback of the last dismissed toast, taken once.</summary>
        public Action TakeDismissedDone()
        {
            var onDone = dismissedDone;
            dismissedDone = null;
            return onDone;
        }

        /// <summary>The overlay finished leaving (button or fade timeout): hand over to the
        /// follow-up, if any, then let the queue advance.</summary>
        public void Hidden(Action done)
        {
            if (done != null) done();
            fading = false;
            // Advances even after a follow-up ran; an empty queue leaves Showing false.
            Next();
        }

        /// <summary>The state LINE: what shows and how many wait behind it.</summary>
        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("showing=").Append(Showing).Append(";current=");
            if (Current == null) sb.Append('-');
            else sb.Append(Current.TextKey ?? Current.TextLiteral).Append('|').Append(string.Join(",", Current.Args));
            sb.Append(";queued=").Append(Queued);
            return sb.ToString();
        }

        void Raise(HomeToastChange c) => Changed?.Invoke(c);
        public void Dispose() { Changed = null; }
    }
}
