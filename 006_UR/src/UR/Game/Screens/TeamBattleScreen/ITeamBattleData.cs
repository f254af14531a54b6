/*
 * State the team battle screen reads: the player, team and battle, the current step and its clock,
 * draft, deck, ready and forfeit facts, clans and a timestamp, plus asynchronous loads for
 * invitable players, pickable characters, card data and a generated deck.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.TeamBattleScreen {
    public interface ITeamBattleData {
        int MyId { get; }
        Player Me { get; }
        Team Team { get; }
        TeamBattle Battle { get; }
        MatchmakingFacts Matchmaking();

        bool IsBansStep { get; }
        bool IsDraftStep { get; }
        int TurnPlayerId { get; }
        int StepTimeLeft { get; }                 // in seconds
        void AdvanceStepClock();
        List<int> BannedClans();
        List<int> MyPicks { get; }
        List<CardInDeck> MyDeck { get; }
        int DecksSentCount { get; }
        int PlayersCount { get; }
        int ReadyCount { get; }
        bool CanReadyInBattle { get; }
        bool CanForfeit { get; }
        float ForfeitRemaining { get; }
        bool ResultReady { get; }
        System.Collections.Generic.IList<int> AvailableClans { get; }
        Clan GetClan(int id);
        long Timestamp { get; }

        void GetInvitablePlayers(System.Action<List<Player>> done);

        /// <summary>
        /// Takes a list of clan ids, the same type MyPicks holds, and hands back cards through the
        /// callback.
        /// </summary>
        void GetPickableCharacters(List<int> picks, System.Action<List<CardInDeck>> done);

        // One catalogue card's character data.
        void EnsureCardData(CardInDeck c, System.Action done);

        /// <summary>
        /// Hands back a card list of the same type that ITeamBattleActions.CreateDeck sends.
        /// </summary>
        void GenerateDeck(List<int> clanIds, System.Action<List<CardInDeck>> done);
    }
}
