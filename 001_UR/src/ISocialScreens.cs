/*
 * Contract for social screens: clubs and club chat, profiles, messages, deck and format choices,
 * Clintz changes, and advanced notifications.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

#nullable disable
public interface ISocialScreens
{
  GameObject ClubzHost { get; }

  bool ClubzShown { get; }

  void ReloadClub();

  bool ShowingClubChat { get; }

  void OnUnreadPushed(bool messages);

  void RefreshClubWarIfOpen();

  bool ShowProfileSheet(Player p);

  /// <summary>
  /// Legacy profile views are passed as a MonoBehaviour and configured separately by a string
  /// parameter.
  /// </summary>
  void ShowLegacyProfile(MonoBehaviour legacyView, Player p);

  void SetLegacyProfileParameter(MonoBehaviour legacyView, string param);

  void ShowNewMessage(Action onSent, string playerName, string subject, string message);

  void ShowFormatInfos(DeckFormat deckFormat);

  /// <summary>
  /// The picked option comes back through onPicked as an int, with currentIndex given alongside the
  /// options list.
  /// </summary>
  void ShowChoice(string title, List<string> options, int currentIndex, Action<int> onPicked);

  /// <summary>
  /// Loaded decks are keyed by int.
  /// </summary>
  Dictionary<int, Deck> LoadedDecks { get; }

  void NotifyCurrentDeckChanged();

  void ShowClintzIncreaseIfShown(long oldClintz, long newClintz);

  bool AdvancedNotificationsLive { get; }

  void AddAdvancedNotification(AdvancedNotification notification);
}
