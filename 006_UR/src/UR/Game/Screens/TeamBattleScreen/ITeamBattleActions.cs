/*
 * Commands the team battle screen sends: sound and music, alerts and confirmations, status and
 * readiness, matchmaking, team invites, the ban, pick, deck and end steps keyed by battle id, and
 * emotes.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.TeamBattleScreen {
    public interface ITeamBattleActions {
        void PlaySfx(string id);
        void PlayMusic(string id);
        void StopMusic();
        void Alert(string titleKey, string textKey, params object[] args);
        void Confirm(string titleKey, string textKey, System.Action yes);

        void RequestStatus();
        void SetReadyInBattle(int battleId);
        void Forfeit(int battleId, System.Action done);
        void SetReady(System.Action done);

        void StartMatchmaking(System.Action done);
        void StopMatchmaking();
        void LeaveTeam();
        void InvitePlayer(Player p);
        void InviteAI();

        /// <summary>
        /// Clans are passed as int ids, the same type ITeamBattleData.BannedClans and MyPicks hold.
        /// </summary>
        void BanClans(int battleId, List<int> ids, System.Action done);
        void PickClans(int battleId, List<int> ids, System.Action done);
        void CreateDeck(int battleId, List<CardInDeck> cards, System.Action done);
        void EndBattle(int battleId, System.Action done);

        void HideBackground();
        bool EmoteOnCooldown { get; }
        bool EmoteReady { get; }
        void SendEmote(EmotesConfig.EMOTE emote);
    }
}
