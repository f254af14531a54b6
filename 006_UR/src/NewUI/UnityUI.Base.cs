using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Element handles of the Home reward-pass card. Display only.
    /// </summary>
    public sealed class HomePassCard
    {
        public VisualElement Banner, Top, Stamp, Steps;
        public Label Title, Sub, Task;
    }
}
