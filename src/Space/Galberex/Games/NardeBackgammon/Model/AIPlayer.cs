/*
 * Chooses the computer's moves: the evaluator rates each state from
 * MoveValidator.GetPossibleStates, and the best state's LastMovePath is walked down
 * player.MoveTree to rebuild the moves.
 */
using System.Collections.Generic;
using BackGammon.Backend.Shared.Helpers;
using BackGammon.Backend.Shared.Model;

namespace Space.Galberex.Games.NardeBackgammon.Model
{
    /// <summary>
    /// The computer player: plays the turn that leads to the position its evaluator rates best.
    /// </summary>
    public class AIPlayer
    {
        private readonly IEvaluator evaluator;

        public AIPlayer(IEvaluator evaluator)
        {
            this.evaluator = evaluator;
        }

        public List<MoveInfo> ChooseMoves(GameInfo game, PlayerInfo player)
        {
            PlayerInfo bestState = null;
            double bestValue = double.MinValue;
            foreach (var state in MoveValidator.GetPossibleStates(game, player))
            {
                double value = evaluator.Evaluate(game, state);
                // Ties keep the earlier state; the null check takes the first state whatever its
                // value.
                if (bestState == null || value > bestValue)
                {
                    bestState = state;
                    bestValue = value;
                }
            }
            var moves = new List<MoveInfo>();
            var node = player.MoveTree;
            // Each entry is a child index counted from the tree's root; expects at least one
            // possible state.
            foreach (int childIndex in bestState.LastMovePath)
            {
                node = node.Children[childIndex];
                moves.Add(new MoveInfo { FromIndex = node.Move.FromIndex, Points = node.Move.Points });
            }
            return moves;
        }
    }
}
