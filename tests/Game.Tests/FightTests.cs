/*
 * Builds battles.status-shaped dictionaries, turns them through Data and Battle into the state of
 * a fresh BattleMng, and checks what that state reports, the private post-round decision, keyboard
 * moves between card rows and the init step that reveals random abilities. Private members are
 * reached by reflection: Set writes fields, Lit reads a card's hover child, and static handler
 * methods are invoked with no arguments, so they read the manager and BattleScene.Instance just
 * set up. Singletons and BattleMng.FightStep are static and shared, which is why the assembly
 * turns off test parallelization and each scene test restores them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>The fight's state from battles.status replies, and the step that follows a round.</summary>
    public class FightTests
    {
        /// <summary>
        /// Player id and idPlayerTurn are both 1, so every reply makes it the player's turn; the
        /// player always has 12 life while the opponent's life, the round and the extra-round flag
        /// vary per call. Example: Reply("playing", 4, 12) is a fourth round with both sides alive.
        /// </summary>
        static Dictionary<string, object> Reply(string status, long round, long opponentLife, bool extra = false) => new Dictionary<string, object>
        {
            { "id", 77L }, { "status", status }, { "round", round }, { "idPlayerTurn", 1L }, { "goToExtraRound", extra },
            { "player", Fighter(1, 12, round) }, { "opponent", Fighter(2, opponentLife, round) },
        };

        /// <summary>
        /// Each fighter gets two cards with inBattleID id*10+1 and id*10+2, so 11 and 12 for the
        /// player and 21 and 22 for the opponent. The first card's roundPlayed is one below the
        /// given round and it carries 3 pills used; the second has roundPlayed -1 and no pill
        /// count.
        /// </summary>
        static Dictionary<string, object> Fighter(long id, long life, long played) => new Dictionary<string, object>
        {
            { "id", id }, { "life", life },
            { "characters", new List<object>
                {
                    new Dictionary<string, object> { { "inBattleID", id * 10 + 1 }, { "roundPlayed", played - 1 }, { "pillzUsed", 3L } },
                    new Dictionary<string, object> { { "inBattleID", id * 10 + 2 }, { "roundPlayed", -1L } },
                } },
        };

        /// <summary>
        /// The third test later reaches the manager made here through BattleMng.Instance.
        /// </summary>
        static BattleMng Manager() => new GameObject("BattleMng").AddComponent<BattleMng>();

        [Fact]
        public void ABattleReplyBecomesTheFightState()
        {
            var mng = Manager();
            // The upper-case status is still read as an active fight.
            mng.CurrentBattle = new Battle(new Data(Reply("PLAYING", 1, 12)));
            var battle = mng.CurrentBattle;

            Assert.True(mng.IsInActiveBattle());
            Assert.Equal(77, battle.ID);
            Assert.True(battle.IsPlayerTurn());
            Assert.Equal(1, battle.LocalRound);
            // With round 1 and the first card's roundPlayed at 0, the player counts as having
            // played this round.
            Assert.True(battle.HasPlayerPlayedThisRound());
            Assert.Equal(3, mng.GetCardByID(11).PillzUsed);

            // Kept so the next lines can show that UpdateBattle refreshes the existing card
            // objects in place rather than building new ones.
            var card = mng.GetCardByID(21);
            mng.UpdateBattle(new Data(Reply("win", 2, 0)));
            Assert.Same(card, mng.GetCardByID(21));
            Assert.Equal(0, battle.Opponent.Life);
            Assert.False(mng.IsInActiveBattle());
            // A status string that matches no known status falls back to STOP instead of failing.
            Assert.Equal(BattleConfig.GAMESTATUS.STOP, BattleConfig.GetGameStatusFromString("no such status"));
        }

        /// <summary>
        /// At round 2 with both alive the fight goes on; round 4 ends it unless goToExtraRound is
        /// set; an opponent at 0 life ends it at any round; a non-playing status such as lose shows
        /// the result at once.
        /// </summary>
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
            // ShouldShowResult is private, static and takes no arguments, so it can only read the
            // battle set on the line above through the manager.
            var shouldShowResult = typeof(PostRoundBattleHandler).GetMethod("ShouldShowResult", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(result, (bool)shouldShowResult.Invoke(null, null));
        }

        /// <summary>
        /// Only non-public instance fields declared on the object's runtime type are found; a
        /// misspelt name makes GetField return null and SetValue throw.
        /// </summary>
        static void Set(object o, string field, object value) => o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);

        // A card at a world point, seen by the scene's camera as the engine does (screen y counted from the bottom).
        static CardPrefab CardAt(float x, float y, bool mine)
        {
            var card = new GameObject("Card").AddComponent<CardPrefab>();
            card.transform.position = new Vector3(x, y, 0);
            // isPlayerCard puts the card on the player's or the opponent's side; the hover child
            // starts inactive, so a lit card is one whose child has since been switched on.
            Set(card, "card", new CardInBattle(new Data(new Dictionary<string, object> { { "isPlayerCard", mine } })));
            var hover = new GameObject("Hover");
            hover.transform.SetParent(card.transform);
            hover.SetActive(false);
            Set(card, "hoverEffect", hover);
            return card;
        }

        /// <summary>
        /// The hover child's active flag is the only sign of which card the keyboard focus is on.
        /// </summary>
        static bool Lit(CardPrefab card) => ((GameObject)typeof(CardPrefab).GetField("hoverEffect", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(card)).activeSelf;

        // The hand (y -2) under the opponent's row (y 2), as the fight scene lays them out: Up goes to the row above, Down back.
        [Fact]
        public void KeyboardUpAndDownMoveBetweenTheHandAndTheRowAbove()
        {
            var go = new GameObject("BattleScene");
            // The object is inactive before BattleScene is added, so Unity does not run its Awake
            // while the private fields are filled in by hand.
            go.SetActive(false);
            var scene = BattleScene.Instance = go.AddComponent<BattleScene>();
            var made = new List<GameObject> { go };
            try
            {
                var hand = new[] { CardAt(-1, -2, true), CardAt(1, -2, true) };
                var above = new[] { CardAt(-1, 2, false), CardAt(1, 2, false) };
                made.AddRange(hand.Concat(above).Select(c => c.gameObject));
                Set(scene, "playerCards", hand);
                Set(scene, "opponentCards", above);
                // An untransformed camera looks along +z, so at z -10 it sees the cards at z 0
                // with the hand below the opponent's row on screen.
                var cam = new GameObject("Camera").AddComponent<Camera>();
                cam.transform.position = new Vector3(0, 0, -10);
                made.Add(cam.gameObject);
                Set(scene, "fightCamera", cam);
                // The moves below happen in the play_card step; finally puts the step back to
                // empty for later tests.
                BattleMng.FightStep = "play_card";
                var nav = new GameObject("CombatHandNav").AddComponent<NewUI.CombatHandNavScope>();
                made.Add(nav.gameObject);

                Assert.True(nav.HandleMove(Vector2Int.up));     // the hand's left-most card
                // A second Up leaves the hand for the row-above card at the same x, -1, and the
                // hand card loses its light.
                Assert.True(nav.HandleMove(Vector2Int.up));
                Assert.True(Lit(above[0]) && !Lit(hand[0]));
                Assert.True(nav.HandleMove(Vector2Int.down));
                Assert.True(Lit(hand[0]) && !Lit(above[0]));
            }
            finally
            {
                // Static state is reset before the objects go, so later tests do not find this
                // scene.
                BattleScene.Instance = null;
                BattleMng.FightStep = "";
                foreach (var o in made) Object.DestroyImmediate(o);   // the scene's camera and keys are the program's again
            }
        }

        // Two cards with the random ability on each side, shown with their base ability as the deal leaves them: once the
        // init sequence's random-ability step has played, all four show their fight ability, not only each side's first.
        [Fact]
        public void EveryRandomAbilityCardShowsItsFightAbilityAfterTheInit()
        {
            // The ability's specialAction is random_abilities; its description Shuffled is the
            // text every card should show in place of the dealt Base.
            var random = new Dictionary<string, object> { { "description", "Shuffled" }, { "abilityData", new Dictionary<string, object> { { "specialAction", "random_abilities" } } } };
            Dictionary<string, object> Side(long id) => new Dictionary<string, object> { { "id", id }, { "characters", new List<object> {
                new Dictionary<string, object> { { "inBattleID", id * 10 + 1 }, { "ability", random } },
                new Dictionary<string, object> { { "inBattleID", id * 10 + 2 }, { "ability", random } } } } };
            // Status new_round with no life or round fields: only the ids and the characters'
            // abilities matter to the init step.
            Manager().CurrentBattle = new Battle(new Data(new Dictionary<string, object> { { "id", 78L }, { "status", "new_round" }, { "player", Side(1) }, { "opponent", Side(2) } }));
            var go = new GameObject("BattleScene");
            go.SetActive(false);
            var scene = BattleScene.Instance = go.AddComponent<BattleScene>();
            var arena = new GameObject("Arena");
            // The arena carries a ShakeThis because the step ends by shaking the layout set as
            // arenaLayout below.
            arena.AddComponent<ShakeThis>();
            var made = new List<GameObject> { go, arena };
            try
            {
                // Builds one card per character of a side, bound to the battle's own character
                // object and showing Base, and records each object for cleanup.
                CardPrefab[] Cards(PlayerInBattle side) => side.CharacterList.Select(c =>
                {
                    var card = new GameObject("Card").AddComponent<CardPrefab>();
                    Set(card, "card", c);
                    var text = new GameObject("Ability").AddComponent<TMPro.TextMeshPro>();
                    text.text = "Base";
                    Set(card, "abilityText", text);
                    made.AddRange(new[] { card.gameObject, text.gameObject });
                    return card;
                }).ToArray();
                var cards = Cards(BattleMng.Instance.CurrentBattle.Player).Concat(Cards(BattleMng.Instance.CurrentBattle.Opponent)).ToArray();
                // The first two built cards are the player's and the last two the opponent's,
                // following the order of the Concat above.
                Set(scene, "playerCards", cards.Take(2).ToArray());
                Set(scene, "opponentCards", cards.Skip(2).ToArray());
                Set(scene, "arenaLayout", arena.transform);

                // Runs the init sequence's ability check directly; with no arguments it reads the
                // battle and scene set up above.
                typeof(InitBattleHandler).GetMethod("CheckOnInitAbilities", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                TestServer.Pump(() => cards.All(c => c.AbilityText.text == "Shuffled"), 2);   // the stamp's tweens, then the shake
                Assert.Equal(new[] { "Shuffled", "Shuffled", "Shuffled", "Shuffled" }, cards.Select(c => c.AbilityText.text));
            }
            finally
            {
                BattleScene.Instance = null;
                foreach (var o in made) Object.DestroyImmediate(o);
            }
        }
    }
}
