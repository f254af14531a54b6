/*
 * Contract for reward and progress screens: reward lists, progressed pass tasks and missions each
 * with a shown flag, and ShowKateCall with its text and answer lines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#nullable disable
public interface IRewardScreens
{
  /// <summary>
  /// Passing a literal null resolves to the List&lt;Reward&gt; overload below, because it is more
  /// specific than object.
  /// </summary>
  void ShowRewards(object rewardsList, Action callback = null, CardsPack pack = null);

  void ShowRewards(List<Reward> rewards, Action callback = null, CardsPack pack = null);

  bool RewardsShown { get; }

  bool ProgressedTaskShown { get; }

  void ShowProgressedTask(PassTask task);

  bool ProgressedMissionShown { get; }

  void ShowProgressedMission(PlayerMission mission);

  void ShowKateCall(
    bool skipCall,
    List<string> text,
    List<string> answers,
    PassHighlight highlight,
    PassTask.CATEGORY category,
    bool microchip = false);
}
