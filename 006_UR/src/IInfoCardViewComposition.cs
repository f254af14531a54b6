/*
 * Describes an InfoCard view composition by its platform Kind and InfoCardStageCaps.
 */
using UR.Game.Screens;

public interface IInfoCardViewComposition { UiPlatform Kind { get; } UR.Game.Screens.InfoCardStage.InfoCardStageCaps Caps { get; } }
