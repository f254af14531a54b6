/*
 * Marks a TeamEmotes UI composition only by the UiPlatform it reports.
 */
using UR.Game.Screens;

public interface ITeamEmotesUIComposition { UiPlatform Kind { get; } }
