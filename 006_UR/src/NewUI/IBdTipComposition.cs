/*
 * Declares a BdTip composition that mounts from a source UIDocument.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface IBdTipComposition { UiPlatform Kind { get; } void Mount(UIDocument source); }
}
