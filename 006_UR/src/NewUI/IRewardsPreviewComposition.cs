/*
 * Lets a RewardsPreview composition mount a given sheet and choose short draw labels.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface IRewardsPreviewComposition { UiPlatform Kind { get; } bool ShortDrawLabels { get; } void MountSheet(VisualElement sheet); }
}
