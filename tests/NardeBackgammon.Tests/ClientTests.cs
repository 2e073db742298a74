/*
 * Checks two client parts on one scripted position: the computer player's choice of a full move,
 * and the board's sending of single moves and undos. In GameWithWhiteToMove the script's 5 and 2
 * decide who starts, so White (5 over 2) moves first. The second test shares
 * DataHolder.Instance.Game with the play scene built by TestScene.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Model;
using Space.Galberex.Games.NardeBackgammon;
using Space.Galberex.Games.NardeBackgammon.Model;
using Xunit;

namespace NardeBackgammon.Tests
{
    public class ClientTests
    {
        private class PointEvaluator : IEvaluator
        {
            /// <summary>
            /// This rates a position only by the checkers on point 6, so the best full move is one
            /// that puts a checker there.
            /// </summary>
            public double Evaluate(GameInfo game, PlayerInfo state)
            {
                return state.Checkers[6];
            }
        }

        /// <summary>
        /// White, not on its first turn, has 14 on the head and one on 3, and has cast 1 and 2.
        /// </summary>
        private static async Task<GameInfo> GameWithWhiteToMove()
        {
            var game = new GameInfo(new ScriptedDice(5, 2, 1, 2), new PlayerInfo { UserId = 1, Name = "White" }, new PlayerInfo { UserId = 2, Name = "Black" });
            var white = game.Players[0];
            white.Checkers[0] = 14;
            white.Checkers[3] = 1;
            white.TotalMovesDone = 1;
            await game.TryCastDiceAsync(1);
            await game.TryCastDiceAsync(2);
            await game.TryCastDiceAsync(1);
            return game;
        }

        [Fact]
        public async Task ComputerPlaysTheLegalFullMoveItsEvaluatorRatesBest()
        {
            var game = await GameWithWhiteToMove();

            // With 1 and 2, only the checker on 3 can reach 6, by 3+1 then 4+2 or by 3+2 then 5+1.
            // So both dice go to that checker.
            var moves = new AIPlayer(new PointEvaluator()).ChooseMoves(game, game.Players[0]);

            Assert.Equal(2, moves.Count);
            Assert.True(await game.TryMoveCheckersAsync(1, moves));
            Assert.Equal(1, game.Players[0].Checkers[6]);
            Assert.Equal(2, game.ActivePlayerId);
        }

        [Fact]
        public async Task BoardSendsOnlyMovesOfTheTreeAndUndoesTheLastOne()
        {
            DataHolder.Instance.Game = await GameWithWhiteToMove();
            using var scene = new TestScene("PlayScene");
            var board = scene.Host.Board;
            var sent = new List<MoveInfo>();
            board.OnStartMove += (moves, moveRemotely) => sent.AddRange(moves);
            board.UpdateShownInfo();
            Assert.True(board.IsAwaitingMove);

            // A 3-point move matches neither die, so it is no child of the move tree and is not
            // sent. The undo after it sends nothing either.
            board.MakeMove(3, 3);
            board.UndoMove();
            Assert.Empty(sent);

            board.MakeMove(3, 1);
            await DataHolder.Instance.Game.TryMoveCheckersAsync(1, sent);
            // The sent move is played on the game before the undo. The undo then goes out as a
            // move from the new point 4 by -1 points, the form RulesTests uses when it takes 0+6
            // back as 6+-6.
            board.UndoMove();

            Assert.Equal(new[] { "3+1", "4+-1" }, sent.Select(move => $"{move.FromIndex}+{move.Points}"));
        }
    }
}
