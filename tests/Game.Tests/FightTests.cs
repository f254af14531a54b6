using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>The fight's state from battles.status replies, and the step that follows a round.</summary>
    public class FightTests
    {
        static Dictionary<string, object> Reply(string status, long round, long opponentLife, bool extra = false) => new Dictionary<string, object>
        {
            { "id", 77L }, { "status", status }, { "round", round }, { "idPlayerTurn", 1L }, { "goToExtraRound", extra },
            { "player", Fighter(1, 12, round) }, { "opponent", Fighter(2, opponentLife, round) },
        };

        static Dictionary<string, object> Fighter(long id, long life, long played) => new Dictionary<string, object>
        {
            { "id", id }, { "life", life },
            { "characters", new List<object>
                {
                    new Dictionary<string, object> { { "inBattleID", id * 10 + 1 }, { "roundPlayed", played - 1 }, { "pillzUsed", 3L } },
                    new Dictionary<string, object> { { "inBattleID", id * 10 + 2 }, { "roundPlayed", -1L } },
                } },
        };

        static BattleMng Manager() => new GameObject("BattleMng").AddComponent<BattleMng>();

        [Fact]
        public void ABattleReplyBecomesTheFightState()
        {
            var mng = Manager();
            mng.CurrentBattle = new Battle(new Data(Reply("PLAYING", 1, 12)));
            var battle = mng.CurrentBattle;

            Assert.True(mng.IsInActiveBattle());
            Assert.Equal(77, battle.ID);
            Assert.True(battle.IsPlayerTurn());
            Assert.Equal(1, battle.LocalRound);
            Assert.True(battle.HasPlayerPlayedThisRound());
            Assert.Equal(3, mng.GetCardByID(11).PillzUsed);

            var card = mng.GetCardByID(21);
            mng.UpdateBattle(new Data(Reply("win", 2, 0)));
            Assert.Same(card, mng.GetCardByID(21));
            Assert.Equal(0, battle.Opponent.Life);
            Assert.False(mng.IsInActiveBattle());
            Assert.Equal(BattleConfig.GAMESTATUS.STOP, BattleConfig.GetGameStatusFromString("no such status"));
        }

        [Theory]
        [InlineData("playing", 2, 12, false, false)]
        [InlineData("playing", 4, 12, false, true)]
        [InlineData("playing", 2, 0, false, true)]
        [InlineData("playing", 4, 12, true, false)]
        [InlineData("lose", 2, 12, false, true)]
        public void AfterARoundTheFightGoesOnOrShowsTheResult(string status, long localRound, long opponentLife, bool extra, bool result)
        {
            var mng = Manager();
            mng.CurrentBattle = new Battle(new Data(Reply(status, localRound, opponentLife, extra)));
            var shouldShowResult = typeof(PostRoundBattleHandler).GetMethod("ShouldShowResult", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(result, (bool)shouldShowResult.Invoke(null, null));
        }
    }
}
