using System;
using System.Collections.Generic;

namespace UR.Game.Screens.RoomSheet
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum RoomSheetChange
    {
        /// <summary>
        /// The bits combine; DeckFilters fires only after a server format list has loaded.
        /// </summary>
        None        = 0,
        DeckPick    = 1 << 0,  // the active deck block (the pick-header mouseup)
        DecksList   = 1 << 1,  // the deck list + the loading text + the new/modify CTA
        Section     = 1 << 2,  // the Players/Rankings section switch
        DeckFilters = 1 << 3,  // Ed() — the "no deck" box after a server format list loaded
    }

    // The sheet's tabs (SwitchRoomSheetSection's rankings arg).
    public enum RoomSection { Decks, Players, Rankings }

    // The roomsRankings display row (NM_get_rankings_by_gamemode_or_room) — the
    // fb.info ranks minus the self marker, plus the ['down', delta].
    // The facade of RoomSheetScreen's view-model (RoomSheetLogic.cs): the host screen
    // + its managers must implement it. It isolates the legacy room/deck actions
    // (NetworkManager_Rooms.cs:1233), the deck queries/filter sets, the modal gates + rankings round
    // trips, the battle-rule unlock derivations and the cross-screen orchestrations behind testable seams.
    public interface IRoomSheetData
    {
        /// <summary>
        /// failed carries a flag and a text for the alert; joined and failed never both fire.
        /// </summary>
        void JoinRoom(Room room, Action joined, Action<bool, string> failed);
        void LeaveRoom();
        /// <summary>
        /// none fires when the format has no decks, instead of loaded being called with an empty
        /// list.
        /// </summary>
        void GetDecks(long formatId, Action<List<Deck>> loaded, Action none);
        void LoadDeckFormats(Action<List<DeckFormat>> done);
        void LoadCardData(CardInDeck card, Action done);
        void SelectDeck(Deck d, Action done);
        void GetPlayersInRoom(Action<List<Player>> loaded, Action failed);

        /// <summary>
        /// Read locally, without going to the network.
        /// </summary>
        bool DojoFullUnlocked { get; }       // NETWORK-LESS replacement of the GetDojoProgress gate
        /// <summary>
        /// The value is at least 1.
        /// </summary>
        int RequiredTutorials { get; }       // ServerSideParameters "required_tutorials_for_play_page" (min 1)
        // The full off-battle-rules chain: DojoFull + PlayerProgress tutorials + NumberOfVictories
        // + nb_days_after_first_login + TargetArrows + the activation-password record (null/any = no gate).
        bool ModeUnlocked(long battleRule);

        /// <summary>
        /// The player id as held on the account.
        /// </summary>
        long MyPlayerId { get; }             // the Account Id (PlayerSerializer.PlayerId.ToString())
        // NETWORK-AWARE: the rankings payloads come from the server (legacy myRoom/myGameMode —
        // NetworkManager_Rooms.cs:1161); the host falls back to Data on a gateway refusal.
        void GetRiftRanking(Action<List<RoomRankLine>> done);
        void GetModeRanking(string code, Action<List<RankedPlayer>> done);

        /// <summary>
        /// Turns seconds into the localized remaining-time text.
        /// </summary>
        string SecondsText(long seconds);    // text_seconds_left_2
    }

    public interface IRoomSheetHost
    {
        void Alert(string titleKey, string textKey, string arg);
        void AlertLiteral(string titleKey, string text);
        void HidePopup();                    // PopupManager.Hide()
        void CloseSheet();                   // hideSheet()
        void PlayRift();                     // assets · Play.playRiftButton()
        /// <summary>
        /// The rule id has to pass ModeUnlocked before this is called.
        /// </summary>
        void StartMatchmaking(long battleRule); // MatchmakingManager.StartMatchmaking
        void PlaySfx(string name);           // SFXType named samples
        void ChallengeNpc(Player p);         // RoomsSheetMetaManager.LaunchFightVsNPC
        void ChallengePlayer(Player p);      // ShowPopupProfileAndSayHi
        void ShowProfile(Player p);          // UIManager.ShowPopupProfile
        void OpenEfcVote();                  // UIManager.ShowClassicEFCVote
        /// <summary>
        /// efc picks which music plays in the room.
        /// </summary>
        void PlayRoomMusic(bool efc);
        void StopMusic();
    }
}
