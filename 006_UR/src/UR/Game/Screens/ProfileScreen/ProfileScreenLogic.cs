using System;

namespace UR.Game.Screens.ProfileScreen
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum ProfileChange
    {
        /// <summary>
        /// The bits combine; Body replaces the whole body, while Pane only switches which tab
        /// shows.
        /// </summary>
        None   = 0,
        Opened = 1 << 0,
        Body   = 1 << 1,  // NM_last_activity resolved — the whole body re-renders
        /// <summary>
        /// A tab switch shows a cached pane instead of rebuilding it.
        /// </summary>
        Pane   = 1 << 2,  // the tab switch (Js.Of/Js.Ef display toggle, cached pane)
    }

    public enum ProfileTab { Showcase, Decks }

    // The three moderation SendRequests (VoteToInvite/Promote/Demote) — the
    // ReceivedNewInvitation/Decline/Kick bubble responses (left/remove/dismissed).
    public enum ModerationAction { Invite, Accept, Refuse, Promote, Demote, Kick }

    // The data layer — NetworkManager's profile/social flavors + the local buffers
    // (player_stats, PinnedPlayers, MutedPlayers, Blacklist, Me.Clubs).
    public interface IProfileData
    {
        Player Me { get; }   // Me.NM_is_my_profile / Me.Clubs
        /// <summary>
        /// A new profile load makes any older load that is still pending stale.
        /// </summary>
        void LoadProfile(Player p, Action done);   // NM_get_profile_by_player (abort-stale)
        void Follow(Player p, Action done);
        void Unfollow(Player p, Action done);
        bool IsPinned(int playerId);
        /// <summary>
        /// This can fail, and the pin ceiling alert on the host is the refusal shown to the player.
        /// </summary>
        void TogglePin(int playerId);              // false: non-buddy + follow_to (:637845)
        void Unpin(int playerId);                  // the action menu's pin_icon_close
        bool IsEmoteMuted(int playerId);
        void MuteEmotes(int playerId, Action done);
        void UnmuteEmotes(int playerId, Action done);
        bool IsBlacklisted(int playerId);
        void AddToBlacklist(int playerId, Action done);
        void RemoveFromBlacklist(int playerId, Action done);
        bool DaresEnabled { get; }
        void LoadClubSettings(Club club, Action done);        // addClubsRights wire half
        /// <summary>
        /// Rights apply per club, so load the club's settings first with LoadClubSettings.
        /// </summary>
        bool HasClubRight(Club club, string right);           // ClubWarehouse.Get(x).hasCurrentPlayerRight
        bool IsClubPresident(Club club);
        void ClubInvite(int playerId);                        // ClassicTcpClient presidentFunctions wire pair
        void ClubAccept(int playerId);
        /// <summary>
        /// Kick and refusing an invite go through this one call.
        /// </summary>
        void ClubKickOrRefuse(int playerId);
        void ClubPromote(int playerId);
        void ClubDemote(int playerId);
    }

    public interface IProfileHost
    {
        /// <summary>
        /// The actions check this because the settings panel changes what they do.
        /// </summary>
        bool SettingsShown { get; }
        void Alert(string titleKey, string textKey);          // the pin ceiling alert
        /// <summary>
        /// Only confirmation gets a callback.
        /// </summary>
        void Confirm(string titleKey, string textKey, Action yes); // blacklist + club mod confirms
        void ChallengePlayer(Player p);                       // the action menu's play_icon_close (the :648407 flow)
        void PlayPinSound();                                  // SFXType.BUDDY_ADDED
        void Hide();                                          // self-close (x buttons)
    }
}
