/*
 * Marks a GenericFXs UI composition only by the UiPlatform it reports.
 */
using UR.Game.Screens;

public interface IGenericFXsUIComposition { UiPlatform Kind { get; } }
