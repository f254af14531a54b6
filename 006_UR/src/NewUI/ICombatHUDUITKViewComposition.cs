/*
 * Declares a CombatHUD composition with paired Mount and Unmount steps.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface ICombatHUDUITKViewComposition { UiPlatform Kind { get; } void Mount(); void Unmount(); }
}
