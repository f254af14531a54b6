/*
 * Keeps a queue of advanced notifications and shows them as toasts one at a time, turning each
 * notification's kind into a ToastText that the view resolves and draws. Add puts a notification
 * in the queue and starts a toast when none is up. ShowNext moves the head of the queue into Show,
 * which sets Text and raises Shown only while the host is ready. Dismiss only clears the showing
 * flag and raises Dismissed, so the next queued toast appears only on a later ShowNext or Add.
 * Changed is the single channel to the view, and Snapshot renders the state as one string.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.AdvancedNotifications
{
    /// <summary>A toast body: a localisation key plus its one argument, resolved by the caller.</summary>
    public sealed class ToastText
    {
        /// <summary>
        /// Null when the notification kind has no sentence, which is what TextFor's default case
        /// returns.
        /// </summary>
        public string Key;
        public string Arg;
        /// <summary>
        /// True when Arg is itself a key to translate, as for the place names; false when it is a
        /// value to print as given.
        /// </summary>
        public bool ArgIsKey;
        /// <summary>Text put in front of the argument.</summary>
        public string ArgPrefix = "";
    }

    /// <summary>
    /// Advanced notifications: a queue of toasts, shown one at a time, the kind picking the sentence.
    /// </summary>
    public sealed class AdvancedNotificationsPresenter : IDisposable
    {
        private readonly IAdvancedNotificationsHost host;

        public bool Showing { get; private set; }
        public int Queued { get { return queue.Count; } }
        /// <summary>
        /// Starts empty and keeps the last toast's text after Dismiss, since only Show replaces it.
        /// </summary>
        public ToastText Text { get; private set; } = new ToastText();

        public event Action<ToastChange> Changed;

        public AdvancedNotificationsPresenter(IAdvancedNotificationsHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        private readonly List<AdvancedNotification> queue = new List<AdvancedNotification>();

        public void Add(AdvancedNotification n)
        {
            // A notification already waiting is not queued twice; equality here is the default
            // equality comparer that List.Contains uses for the type.
            if (!queue.Contains(n)) queue.Add(n);
            if (!Showing) ShowNext();
        }

        public void ShowNext()
        {
            // Nothing happens on an empty queue or while a toast is up, so a second call while a
            // toast is showing leaves the queue as it is.
            if (queue.Count < 1 || Showing) return;
            var n = queue[0];
            queue.RemoveAt(0);
            Show(n);
        }

        public void Show(AdvancedNotification n)
        {
            // While the host is not ready, Showing stays false and no event is raised.
            if (!host.Ready) return;

            Showing = true;
            Text = TextFor(n);
            if (Changed != null) Changed(ToastChange.Shown);
        }

        public void Dismiss()
        {
            if (!Showing) return;
            Showing = false;
            if (Changed != null) Changed(ToastChange.Dismissed);
        }

        /// <summary>
        /// The sentence the view puts on the toast, per notification kind.
        /// </summary>
        public static ToastText TextFor(AdvancedNotification n)
        {
            switch (n.Type)
            {
                case AdvancedNotification.TYPE.IMMORTAL_BOT_AVAILABLE:
                    return KeyArg(T._TAG("An IMMORTAL card available in {0}"), T._TAG("Fight"));
                case AdvancedNotification.TYPE.IMMORTAL_SLOT_AVAILABLE:
                    return KeyArg(T._TAG("An IMMORTAL card available in {0}"), T._TAG("Temple"));
                case AdvancedNotification.TYPE.IMMORTAL_MISSION_AVAILABLE:
                    return KeyArg(T._TAG("An IMMORTAL card available in {0}"), T._TAG("Mission"));
                case AdvancedNotification.TYPE.IMMORTAL_WON:
                    return Literal(T._TAG("{0} has been won"), n.ValueDisplayed);
                case AdvancedNotification.TYPE.BOT_AVAILABLE:
                    // Without a displayed value, the sentence points at the Fight place instead,
                    // translated as a key and with a space put in front of it.
                    if (n.ValueDisplayed == null || n.ValueDisplayed.Length <= 0)
                        return new ToastText { Key = T._TAG("A bot is available in {0}"), Arg = T._TAG("Fight"), ArgIsKey = true, ArgPrefix = " " };
                    return Literal(T._TAG("A bot is available in {0}"), n.ValueDisplayed);
                case AdvancedNotification.TYPE.LIVE_AVAILABLE:
                    return Literal(T._TAG("A live video by {0} is available right now!"), n.ValueDisplayed);
                case AdvancedNotification.TYPE.NEW_BLOODS_AVAILABLE:
                    return new ToastText { Key = T._TAG("New bloods release is finally here!") };
                case AdvancedNotification.TYPE.METEORA_AVAILABLE:
                    return Literal(T._TAG("METEORA {0} can finally evolve!"), n.ValueDisplayed);
                case AdvancedNotification.TYPE.VERSUS_EVENT_AVAILABLE:
                    return new ToastText { Key = T._TAG("A versus event is available in game rooms!") };
                case AdvancedNotification.TYPE.COMMUNITY_EVENT_AVAILABLE:
                    return new ToastText { Key = T._TAG("A community event is available!") };
                default:
                    return new ToastText();
            }
        }

        private static ToastText KeyArg(string key, string argKey)
        {
            return new ToastText { Key = key, Arg = argKey, ArgIsKey = true };
        }

        private static ToastText Literal(string key, string arg)
        {
            return new ToastText { Key = key, Arg = arg };
        }

        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("showing=").Append(Showing)
              .Append(";queued=").Append(queue.Count);
            sb.Append(";text=").Append(Text.Key ?? "-");
            if (Text.Arg != null)
                sb.Append('|').Append(Text.ArgIsKey ? "key:" : "lit:").Append(Text.ArgPrefix).Append(Text.Arg);
            return sb.ToString();
        }

        public void Dispose() { Changed = null; }
    }
}
