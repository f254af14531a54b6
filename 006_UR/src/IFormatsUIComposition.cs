/*
 * Marks a Formats UI composition only by the UiPlatform it reports.
 */
using UR.Game.Screens;

public interface IFormatsUIComposition { UiPlatform Kind { get; } }
