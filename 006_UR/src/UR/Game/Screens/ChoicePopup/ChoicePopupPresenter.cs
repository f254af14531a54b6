using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace UR.Game.Screens.ChoicePopup
{
    /// <summary>
    /// The popup list's state and behavior decisions, as a pure presenter:
    /// a title + one clickable row per option + its current value.
    /// Behaviors: show (title/options/current + the pick action), the row
    /// pick, the long press and the hide.
    /// </summary>
    public sealed class ChoicePopupPresenter : System.IDisposable
    {
        public event Action<ChoiceChange>? Changed;

        /// <summary>The title text.</summary>
        public string Title { get; private set; } = "";

        private readonly List<string> options = new List<string>();

        /// <summary>The pickable labels in order.</summary>
        public IReadOnlyList<string> Options => options;

        /// <summary>The pick action of the shown picker.</summary>
        Action<int>? onPick;
        /// <summary>The long-press action of the shown picker.</summary>
        Action<int>? onLongPress;
        /// <summary>The current index.</summary>
        public int Current { get; private set; } = -1;
        /// <summary>Whether the long press does anything.</summary>
        public bool HasLongPress => onLongPress != null;

        /// <summary>Whether the popup is visible.</summary>
        public bool Visible { get; private set; }

        /// <summary>
        /// Fill the title and one row per option with the current index, show,
        /// and remember the pick and long-press actions.
        /// </summary>
        public void Show(string title, List<string> options, int currentIndex,
                         Action<int> onPicked, Action<int>? onLongPress = null)
        {
            onPick = onPicked;
            this.onLongPress = onLongPress;
            Title = title;
            this.options.Clear();
            if (options != null)
                this.options.AddRange(options);
            // The current index is stored as given; it is not checked against the options.
            Current = currentIndex;
            Visible = true;
            Changed?.Invoke(ChoiceChange.Options | ChoiceChange.Visible);
        }

        /// <summary>A picked row: always hides, then the pick action of the
        /// shown picker runs with the index.</summary>
        public void Pick(int index)
        {
            // The action is taken before Hide so the pick still runs with it even if a listener
            // reacting to Hide shows a new picker.
            var action = onPick;
            Hide();
            if (action == null) return;
            // The pick action can open another picker, because the popup is already hidden.
            action(index);
        }

        /// <summary>The long-press action with the pressed index; no-op
        /// without one.</summary>
        public void LongPress(int index) => onLongPress?.Invoke(index);

        /// <summary>Hide the popup.</summary>
        public void Hide()
        {
            Visible = false;
            Changed?.Invoke(ChoiceChange.Visible);
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("visible=").Append(Visible)
              .Append("|title=").Append(Title)
              .Append("|current=").Append(Current);
            sb.Append("|long=").Append(HasLongPress);
            foreach (var o in options) sb.Append("|").Append(o);
            return sb.ToString();
        }

        public void Dispose()
        {
            Changed = null;
            onPick = null;
            onLongPress = null;
        }
    }
}
