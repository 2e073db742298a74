/*
 * Checks the shared rules code without scenes: move trees, longest playable combinations and
 * single-move checks from MoveValidator, the end positions of a roll, and a whole local game
 * through GameInfo. Each player has 25 counts: points 0 to 23, counted from that player's own head
 * at 0, and index 24 for borne-off checkers. Roll sets White's dice by hand, while the last test
 * casts through ScriptedDice, which hands out values in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Helpers;
using BackGammon.Backend.Shared.Model;
using Xunit;

namespace NardeBackgammon.Tests
{
    public class RulesTests
    {
        private static GameInfo NewGame(params int[] dice)
        {
            return new GameInfo(new ScriptedDice(dice), new PlayerInfo { UserId = 1, Name = "White" }, new PlayerInfo { UserId = 2, Name = "Black" });
        }

        private static void SetCheckers(PlayerInfo player, params (int point, int count)[] points)
        {
            // This replaces the whole list, so every point not named is left empty.
            player.Checkers = new List<int>(new int[25]);
            foreach (var (point, count) in points)
            {
                player.Checkers[point] = count;
            }
        }

        private static PlayerInfo Roll(GameInfo game, int first, int second, int movesDone = 1)
        {
            var player = game.Players[0];
            // movesDone 0 marks the first turn, when the head rules differ. The default of 1 is a
            // later turn.
            player.TotalMovesDone = movesDone;
            player.Dice = new DiceInfo { FirstDie = first, SecondDie = second };
            // This fills MoveTree and MaxMoveCombinations for these dice from the player's current
            // checkers, without casting.
            MoveValidator.CalcMaxPossibleMove(game, player);
            return player;
        }

        private static List<string> Moves(MoveTreeNode node)
        {
            return node.Children.Select(child => $"{child.Move.FromIndex}+{child.Move.Points}").ToList();
        }

        [Fact]
        public void MoveTreeHoldsBothDieOrdersAndUsesBothDice()
        {
            // Only one checker may leave the head, so the second die must move the checker already
            // moved: 0+6 then 6+5, or 0+5 then 5+6. Either way the move is 11 points.
            var player = Roll(NewGame(), 6, 5);

            Assert.Equal(new[] { "0+6", "0+5" }, Moves(player.MoveTree));
            Assert.Equal(new[] { "6+5" }, Moves(player.MoveTree.Children[0]));
            Assert.Equal(new[] { "5+6" }, Moves(player.MoveTree.Children[1]));
            Assert.Equal(11, player.MoveTree.CalcMaxPointsDown());

            // 6-6 after 0+6: 15+6 leaves 14+6 making six points in a row (19 to 0) with the
            // opponent behind, so it ends the turn a six short and is not offered.
            var game = NewGame();
            SetCheckers(game.Players[0], (0, 9), (14, 2), (15, 1), (19, 1), (22, 1), (23, 1));
            var sixes = Roll(game, 6, 6);
            Assert.Equal(new[] { "14+6" }, Moves(sixes.MoveTree.Children[0]));
        }

        [Fact]
        public void HeadGivesOneCheckerATurnButTwoForThreeFourOrSixDoubleOnTheFirstTurn()
        {
            var game = NewGame();

            // 6-6: a second checker leaves the head, and 6 to 12 is the opponent's head.
            var firstTurn = Roll(game, 6, 6, movesDone: 0);
            // Two sixes take two head checkers to 6, and neither can go on to 12, so only two of
            // the four sixes are played.
            Assert.Equal(new List<int> { 6, 6 }, firstTurn.MaxMoveCombinations.Single());

            var laterTurn = Roll(game, 6, 6);
            // A later turn lets one checker leave the head, and it cannot go on to 12, so only one
            // six is played.
            Assert.Equal(new List<int> { 6 }, laterTurn.MaxMoveCombinations.Single());

            var fiveDouble = Roll(game, 5, 5, movesDone: 0);
            // A first-turn 5-5 still takes one checker off the head. That checker plays all four
            // fives, 0 to 20, so the root offers only 0+5.
            Assert.Equal(new List<int> { 5, 5, 5, 5 }, fiveDouble.MaxMoveCombinations.Single());
            Assert.Equal(new[] { "0+5" }, Moves(fiveDouble.MoveTree));
        }

        [Fact]
        public void SixPointBlockIsRefusedOnlyWhileAnOpponentCheckerIsBehindItAndNoneIsHome()
        {
            var game = NewGame();
            var player = game.Players[0];
            SetCheckers(player, (0, 9), (1, 1), (2, 1), (3, 1), (4, 1), (5, 1), (6, 1));

            // 1+6 leaves 2 to 7 held, six in a row, with the opponent behind it, so the move is
            // refused. 1+5 leaves only 2 to 6 held, five in a row.
            Assert.False(MoveValidator.IsPossibleMove(game, player, 1, 6));
            Assert.True(MoveValidator.IsPossibleMove(game, player, 1, 5));

            // One opponent checker now stands on its own point 20, which this test counts as home,
            // so the same block is allowed.
            SetCheckers(game.Players[1], (0, 14), (20, 1));
            Assert.True(MoveValidator.IsPossibleMove(game, player, 1, 6));
        }

        [Fact]
        public void BearingOffTakesAnExactDieOrALargerOneWithNoCheckerBehind()
        {
            var game = NewGame();
            var player = game.Players[0];
            SetCheckers(player, (20, 1), (22, 1), (24, 13));

            // 22+2 reaches 24 exactly. 22+5 overshoots while the checker on 20 is further back, so
            // it is refused. 20+6 overshoots from the rearmost checker and is allowed.
            Assert.True(MoveValidator.IsPossibleMove(game, player, 22, 2));
            Assert.False(MoveValidator.IsPossibleMove(game, player, 22, 5));
            Assert.True(MoveValidator.IsPossibleMove(game, player, 20, 6));

            // A checker on 17, outside points 18 to 23, forbids bearing off even with an exact
            // die.
            SetCheckers(player, (17, 1), (22, 1), (24, 13));
            Assert.False(MoveValidator.IsPossibleMove(game, player, 22, 2));
        }

        [Fact]
        public void PossibleStatesKeepOneStatePerPosition()
        {
            var game = NewGame();
            var player = game.Players[0];
            SetCheckers(player, (0, 14), (3, 1));
            // Later-turn 1 and 2 give four end positions: 3 to 6 in either order; 0+1 with 3+2
            // (checkers on 1 and 5); 0+2 with 3+1 (2 and 4); and a head checker taken to 3 in
            // either order (two on 3).
            Roll(game, 1, 2);

            var states = MoveValidator.GetPossibleStates(game, player);

            Assert.Equal(4, states.Count);
            foreach (var state in states)
            {
                // Each end position appears once, whichever order reached it, and its path ends on
                // a leaf of the tree, which is a full move.
                Assert.Single(states, other => other.IsEqualOnAndOffBoard(state));
                var leaf = player.MoveTree.GetNodeForPath(state.LastMovePath);
                Assert.True(leaf.IsLeaf);
            }
            Assert.Equal(new List<int>(player.Checkers), game.Players[0].Checkers);
        }

        [Fact]
        public async Task LocalGameIsPlayedFromTheStartingRollToAWin()
        {
            var dice = new ScriptedDice(3, 3, 5, 2, 6, 5);
            var game = new GameInfo(dice, new PlayerInfo { UserId = 1 }, new PlayerInfo { UserId = 2 });
            var white = game.Players[0];
            var black = game.Players[1];

            // White casts 3 and may not cast again. Black's 3 ties, so the state stays
            // DefineWhoStarts and the cast returns to White.
            Assert.True(await game.TryCastDiceAsync(1));
            Assert.False(await game.TryCastDiceAsync(1));
            Assert.Equal(2, game.ActivePlayerId);
            Assert.True(await game.TryCastDiceAsync(2));
            Assert.Equal(GameState.DefineWhoStarts, game.State);
            Assert.Equal(1, game.ActivePlayerId);

            // White's 5 beats Black's 2, so White starts and Black's cast is refused. White's roll
            // is then 6 and 5.
            Assert.True(await game.TryCastDiceAsync(1));
            Assert.True(await game.TryCastDiceAsync(2));
            Assert.Equal(GameState.Active, game.State);
            Assert.Equal(1, game.ActivePlayerId);
            Assert.False(await game.TryCastDiceAsync(2));

            Assert.True(await game.TryCastDiceAsync(1));
            Assert.True(white.DiceIsCast);
            // A single move is played on its own. A second head checker (0+5) is refused, and 6+-6
            // takes 0+6 back, leaving 15 on the head and an empty path.
            Assert.True(await game.TryMoveCheckersAsync(1, new List<MoveInfo> { new MoveInfo { FromIndex = 0, Points = 6 } }));
            Assert.False(await game.TryMoveCheckersAsync(1, new List<MoveInfo> { new MoveInfo { FromIndex = 0, Points = 5 } }));
            Assert.True(await game.TryMoveCheckersAsync(1, new List<MoveInfo> { new MoveInfo { FromIndex = 6, Points = -6 } }));
            Assert.Equal(15, white.Checkers[0]);
            Assert.Equal(0, white.TakenFromHead);
            Assert.Empty(white.LastMovePath);

            // Both dice in one call end the turn and clear the cast. After that, a move by White
            // on Black's turn fails.
            Assert.True(await game.TryMoveCheckersAsync(1, new List<MoveInfo> { new MoveInfo { FromIndex = 0, Points = 5 }, new MoveInfo { FromIndex = 5, Points = 6 } }));
            Assert.Equal(2, game.ActivePlayerId);
            Assert.Equal(1, white.TotalMovesDone);
            Assert.False(white.DiceIsCast);
            Assert.Equal(2, white.MoveSequence.Count);
            Assert.False(await game.TryMoveCheckersAsync(1, new List<MoveInfo> { new MoveInfo { FromIndex = 11, Points = 1 } }));

            // White holds every point Black's head could reach: Black's turn passes at once.
            SetCheckers(white, (13, 3), (14, 3), (15, 3), (16, 2), (17, 2), (18, 2));
            dice.Add(3, 4);
            // The cast alone ends Black's turn and counts as a turn played.
            Assert.True(await game.TryCastDiceAsync(2));
            Assert.Equal(1, game.ActivePlayerId);
            Assert.Equal(1, black.TotalMovesDone);

            // With the last checker on 23, only the larger die is played, and it bears off.
            SetCheckers(white, (23, 1), (24, 14));
            dice.Add(1, 2);
            Assert.True(await game.TryCastDiceAsync(1));
            // 23+1 is refused even though it lands exactly on 24. 23+2 bears off the fifteenth
            // checker, and White wins.
            Assert.False(await game.TryMoveCheckersAsync(1, new List<MoveInfo> { new MoveInfo { FromIndex = 23, Points = 1 } }));
            Assert.True(await game.TryMoveCheckersAsync(1, new List<MoveInfo> { new MoveInfo { FromIndex = 23, Points = 2 } }));
            Assert.Equal(GameState.Finished, game.State);
            Assert.Equal(1, game.WinnerId);
        }
    }
}
