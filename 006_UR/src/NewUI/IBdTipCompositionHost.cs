/*
 * Exposes BdTip steps to mount the root from a UIDocument and build the bubble, plus the Root and
 * Bubble elements.
 */
using UnityEngine.UIElements;

namespace NewUI
{
    public interface IBdTipCompositionHost
    {
        void MountRoot(UIDocument source);
        void BuildBubble();
        VisualElement Root { get; }
        VisualElement Bubble { get; }
    }
}
