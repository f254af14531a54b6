using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Events
{
  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum EventsChange
  {
    /// <summary>
    /// One flag: the list redraws as a whole.
    /// </summary>
    None = 0,
    List = 1 << 0
  }

  /// <summary>
  /// Loading until rooms arrive; Empty when the list is empty.
  /// </summary>
  public enum EventsListState
  {
    Loading,
    Empty,
    Rooms
  }

  /// <summary>Why a room cannot be entered.</summary>
  public enum EventBlock
  {
    /// <summary>
    /// None means the room can be entered.
    /// </summary>
    None,
    /* the room is not active yet */
    Upcoming,
    /* the player's level is below the room's minimum */
    MinLevel,
    /* the player's level is above the room's maximum */
    MaxLevel
  }

  public interface IEventsHost
  {
    void ScreenView();
    void LoadEventRooms(Action<List<EventRoom>> done);
    /// <summary>
    /// Compared with each room's level bounds for MinLevel and MaxLevel.
    /// </summary>
    int PlayerLevel { get; }
    void OpenSitePage(string path);
    void EnterRoom(EventRoom room);
    /* on a real enter; the room screen's own Enter starts its music
     * right after */
    void StopMusic();
  }
}
