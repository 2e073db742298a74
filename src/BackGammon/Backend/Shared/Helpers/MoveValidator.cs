/*
 * Works out which checker moves are legal for one player and which end positions a whole turn can
 * reach. Points run 0 to 23 in each player's own coordinates, and anything at 24 or above counts
 * as borne off. CalcMaxPossibleMove tries each order of the dice and keeps the dice lists that use
 * the largest total. CalcMoveTree turns those lists into a tree of concrete moves, which
 * GetPossibleStates walks to collect distinct positions. Most helpers change the passed PlayerInfo
 * with MoveChecker to test a move and then move the checker back, so callers see the state as it
 * was.
 */
using System.Collections.Generic;
using BackGammon.Backend.Shared.Model;

namespace BackGammon.Backend.Shared.Helpers
{
    public static class MoveValidator
    {
        /// <summary>
        /// Asks GetPossibleMovePosition to scan points 0 to 23, so it is true if any checker can
        /// move the given number of points.
        /// </summary>
        public static bool IsPossibleMove(GameInfo game, PlayerInfo playerState, int movePoints)
        {
            return GetPossibleMovePosition(game, playerState, movePoints, 0, 24) > -1;
        }

        /// <summary>
        /// Limits the scan to fromPosition alone, so only that checker is tested; a fromPosition of
        /// 24 or more always gives false.
        /// </summary>
        public static bool IsPossibleMove(GameInfo game, PlayerInfo playerState, int fromPosition, int movePoints)
        {
            return GetPossibleMovePosition(game, playerState, movePoints, fromPosition, fromPosition + 1) > -1;
        }

        /// <summary>
        /// Shifts a point by half the board into the other player's coordinates, for example 5
        /// becomes 17 and 17 becomes 5; bar or off-board values of 24 and up are returned
        /// unchanged.
        /// </summary>
        public static int ConvertToOtherCoords(int checkerIndex)
        {
            if (checkerIndex >= 24)
            {
                return checkerIndex; // не добавляем бары
            }

            if (checkerIndex < 12)
            {
                return checkerIndex + 12;
            }
            return checkerIndex - 12;
        }

        /// <summary>
        /// Stores every dice order that reaches the largest usable total in MaxMoveCombinations,
        /// builds the move tree from them, and then clears the path and sequence of the current
        /// turn.
        /// </summary>
        public static void CalcMaxPossibleMove(GameInfo game, PlayerInfo playerState)
        {
            PlayerInfo tempState = playerState.DeepCopy();
            List<List<int>> moveCombinations = GetMoveCombinations(playerState);
            int maxPoints = 0;
            List<List<int>> maxCombinations = new List<List<int>>();
            for (int comb = 0; comb < moveCombinations.Count; comb++)
            {
                List<int> moveCombination = moveCombinations[comb];
                // The same scratch copy is reused for every dice order, so its checkers and head
                // count are restored from playerState before each try; otherwise moves tested for
                // one order would carry into the next.
                tempState.Checkers.Clear();
                tempState.Checkers.AddRange(playerState.Checkers);
                tempState.TakenFromHead = 0;
                List<int> maxMoveCombination = GetMaxMoveCombination(game, tempState, moveCombination, 0);
                int points = GetPoints(maxMoveCombination);
                // With dice 5 and 3, the orders [5,3] and [3,5] are both tried; if only [3,5] can
                // play both dice (8 points against 5), only it is kept, while equal totals are all
                // kept.
                if (points > maxPoints)
                {
                    maxPoints = points;
                    maxCombinations.Clear();
                    maxCombinations.Add(new List<int>(maxMoveCombination));
                }
                else if (points == maxPoints)
                {
                    maxCombinations.Add(new List<int>(maxMoveCombination));
                }
            }
            playerState.MaxMoveCombinations = maxCombinations;
            // CalcMoveTree reads MoveSequence to rewind its copy, so it must run before
            // MoveSequence is cleared.
            CalcMoveTree(game, playerState);
            playerState.LastMovePath.Clear();
            playerState.MoveSequence.Clear();
        }

        /// <summary>
        /// Starts from a deep copy, so walking the tree leaves playerState itself unchanged.
        /// </summary>
        public static List<PlayerInfo> GetPossibleStates(GameInfo game, PlayerInfo playerState)
        {
            List<PlayerInfo> possibleStates = new List<PlayerInfo>();
            MoveTreeNode node = playerState.MoveTree;
            AddStateAfterMove(playerState.DeepCopy(), node, possibleStates);
            return possibleStates;
        }

        /// <summary>
        /// Depth-first walk that plays each node's move on the way down, records a position at each
        /// leaf, and plays the move back on the way up, so the one state object is shared by every
        /// branch.
        /// </summary>
        private static void AddStateAfterMove(PlayerInfo state, MoveTreeNode node, List<PlayerInfo> result)
        {
            if (node.Move != null)
            {
                state.MoveChecker(node.Move.FromIndex, node.Move.ToIndex);
            }
            if (!node.IsLeaf)
            {
                foreach (var childNode in node.Children)
                {
                    AddStateAfterMove(state, childNode, result);
                }
            }
            else
            {
                // Different move orders can end in the same position; only the first path that
                // reaches a given position is kept.
                bool hasSameState = false;
                foreach (var playerState in result)
                {
                    if (playerState.IsEqualOnAndOffBoard(state))
                    {
                        hasSameState = true;
                    }
                }
                if (!hasSameState) 
                {
                    // A copy is stored because state keeps being changed as the walk goes on.
                    PlayerInfo stateAfterAllMoves = state.DeepCopy();
                    stateAfterAllMoves.LastMovePath = node.GetPath();
                    result.Add(stateAfterAllMoves);
                }
            }
            // Undoing here returns state to the parent's position before the next sibling branch
            // is tried.
            if (node.Move != null)
            {
                state.MoveChecker(node.Move.ToIndex, node.Move.FromIndex);
            }
        }

        /// <summary>
        /// Replaces MoveTree with a new root; with no stored combinations the tree is left empty.
        /// </summary>
        public static void CalcMoveTree(GameInfo game, PlayerInfo playerState)
        {
            List<List<int>> maxCombinations = playerState.MaxMoveCombinations;
            playerState.MoveTree = new MoveTreeNode();
            if (maxCombinations == null || maxCombinations.Count == 0)
            {
                return;
            }

            // The tree is built from the position before this turn's moves, so moves already in
            // MoveSequence are undone on a copy first.
            PlayerInfo tempState = playerState.DeepCopy();
            RewindToBeforeMove(tempState);

            foreach (List<int> combination in maxCombinations)
            {
                AddMoveNode(game, tempState, playerState.MoveTree, combination);
            }

            // Every kept combination has the same total, so the first one gives the target that
            // full branches must reach.
            int maxPoints = 0;
            foreach (var point in maxCombinations[0])
            {
                maxPoints += point;
            }
            // Goes backwards so RemoveAt doesn't shift entries still to be checked. It drops moves,
            // at every depth, whose deepest branch can't reach the full total.
            var parents = new Stack<MoveTreeNode>();
            parents.Push(playerState.MoveTree);
            while (parents.Count > 0)
            {
                var parent = parents.Pop();
                for (int i = parent.Children.Count - 1; i >= 0; i--)
                {
                    if (parent.Children[i].CalcMaxPointsDown() < maxPoints)
                    {
                        parent.Children[i].Clear();
                        parent.Children.RemoveAt(i);
                    }
                    else
                    {
                        parents.Push(parent.Children[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Plays the inverted moves from last to first, undoing the turn step by step.
        /// </summary>
        private static void RewindToBeforeMove(PlayerInfo playerState)
        {
            if (playerState.MoveSequence.Count == 0)
            {
                return;
            }
            List<MoveInfo> invertedMoves = Invert(playerState.MoveSequence);
            foreach (MoveInfo move in invertedMoves)
            {
                playerState.MoveChecker(move.FromIndex, move.ToIndex);
            }            
        }

        /// <summary>
        /// Builds each reverse move from the original's ToIndex and negated Points, in reverse
        /// order.
        /// </summary>
        private static List<MoveInfo> Invert(List<MoveInfo> allMoves)
        {
            List<MoveInfo> inversedMoves = new List<MoveInfo>(allMoves.Count);
            for (int i = allMoves.Count - 1; i >= 0; i--)
            {
                var move = allMoves[i];
                var invMove = new MoveInfo()
                {
                    FromIndex = move.ToIndex,
                    Points = -move.Points
                };
                inversedMoves.Add(invMove);
            }
            return inversedMoves;
        }

        /// <summary>
        /// For the first die value, adds a child for each point that can legally move it, then
        /// recurses with the remaining dice on the board after that move.
        /// </summary>
        private static void AddMoveNode(GameInfo game, PlayerInfo state, MoveTreeNode moveTree, List<int> movePoints)
        {
            if (movePoints.Count == 0)
            {
                return;
            }            
            int points = movePoints[0];
            for (int i = 0; i < 24; i++)
            {
                // The scan jumps ahead to the next movable point; the loop's i++ then resumes one
                // point past it, and -1 ends the loop.
                i = GetPossibleMovePosition(game, state, points, i, 24);
                if (i == -1)
                {
                    break;
                }
                MoveTreeNode node = moveTree.AddChildMove(new MoveInfo { FromIndex = i, Points = points, SequenceNumber = 0 });
                List<int> restMovePoints = new List<int>(movePoints.Count - 1);
                for (int j = 1; j < movePoints.Count; j++)
                {
                    restMovePoints.Add(movePoints[j]);
                }
                // The move is applied only while its subtree is built and is then undone, so
                // sibling moves start from the same position.
                state.MoveChecker(i, i + points);
                AddMoveNode(game, state, node, restMovePoints);                
                state.MoveChecker(i + points, i);
            }            
        }

        /// <summary>
        /// Returns the dice values, in order, of the longest playable prefix of moveCombination,
        /// trying every movable checker for the first die and recursing for the rest.
        /// </summary>
        private static List<int> GetMaxMoveCombination(GameInfo game, PlayerInfo state, List<int> moveCombination, int parentPoints)
        {
            if (moveCombination.Count == 0)
            {
                return moveCombination;
            }            
            int maxPoints = 0;
            int movePoints = moveCombination[0];
            List<int> restMoveCombination = new List<int>(3);
            CopyWithoutFirst(moveCombination, restMoveCombination);
            List<int> maxMoveCombination = new List<int>(4);
            for (int i = 0; i < 24; i++)
            {
                int currPoints = parentPoints;
                i = GetPossibleMovePosition(game, state, movePoints, i, 24);
                if (i == -1)
                {
                    break;
                }
                // currPoints ends up as parentPoints plus this die plus the best total of the
                // remaining dice.
                currPoints += movePoints;                
                state.MoveChecker(i, i + movePoints);                
                List<int> restMaxMoveCombination = GetMaxMoveCombination(game, state, restMoveCombination, parentPoints + movePoints);                
                state.MoveChecker(i + movePoints, i);
                currPoints += GetPoints(restMaxMoveCombination);
                // Only a strictly larger total replaces the best list, so the first checker that
                // reaches a total wins a tie.
                if (currPoints > maxPoints)
                {   
                    maxPoints = currPoints;
                    maxMoveCombination.Clear();
                    if (i < 24)
                    {
                        maxMoveCombination.Add(movePoints);
                    }
                    maxMoveCombination.AddRange(restMaxMoveCombination);
                }
            }
            return maxMoveCombination;
        }

        private static void CopyWithoutFirst(List<int> source, List<int> destination)
        {
            destination.Clear();
            for (int i = 1; i < source.Count; i++)
            {
                destination.Add(source[i]);
            }
        }

        private static int GetPoints(List<int> pointsList)
        {
            int count = 0;
            foreach (int pnt in pointsList)
            {
                count += pnt;
            }            
            return count;
        }

        /// <summary>
        /// A double gives four moves of one value in a single order; other rolls give both orders,
        /// since using one die first can change whether the other can be played.
        /// </summary>
        private static List<List<int>> GetMoveCombinations(PlayerInfo playerState)
        {
            List<List<int>> combinations = new List<List<int>>();
            DiceInfo dice = playerState.Dice;
            if (dice.IsDouble)
            {
                combinations.Add(new List<int> {dice.FirstDie, dice.FirstDie, dice.FirstDie, dice.FirstDie});
            }
            else
            {
                combinations.Add(new List<int> {dice.FirstDie, dice.SecondDie});
                combinations.Add(new List<int> {dice.SecondDie, dice.FirstDie});
            }
            return combinations;
        }
        
        /// <summary>
        /// Returns the first point in [startFrom, finishBefore) whose checker can move movePoints,
        /// or -1 if none can.
        /// </summary>
        private static int GetPossibleMovePosition(GameInfo game, PlayerInfo playerState,
            int movePoints, int startFrom, int finishBefore)
        {
            if (startFrom >= 24)
            {
                return -1;
            }
            DiceInfo dice = playerState.Dice;
            // On the first move of a turn with double 3, 4 or 6, two checkers may leave the head
            // at point 0; otherwise only one, counted by TakenFromHead.
            int maxCheckersInTailing = playerState.TotalMovesDone == 0 && dice.IsDouble &&
                                       (dice.FirstDie == 3 || dice.FirstDie == 4 || dice.FirstDie == 6)
                                                ? 2
                                                : 1;

            PlayerInfo otherPlayerState = game.GetOtherPlayerInfo(playerState.UserId);
            for (int pos = startFrom; pos < finishBefore; pos++)
            {
                if (playerState.Checkers[pos] == 0)
                {
                    continue;
                }

                if (pos == 0 && playerState.TakenFromHead >= maxCheckersInTailing)
                {
                    continue;
                }

                int toPosition = pos + movePoints;
                if (toPosition >= 24)
                {
                    if (playerState.InTheHouse)
                    {
                        if (toPosition == 24) // игрок выбросил столько, сколько нужно
                        {
                            return pos; // В любом случае может походить
                        }
                        // When the roll overshoots, for example 5 from point 21, the checker may
                        // bear off only if points 18 up to pos-1 are empty.
                        int checkersBehind = 0;
                        for (int pos1 = 18; pos1 < pos; pos1++)
                        {
                            checkersBehind += playerState.Checkers[pos1];
                        }
                        if (checkersBehind == 0) // игрок выбросил больше, чем нужно, но фишек за этой не осталось
                        {
                            return pos; // В любом случае может походить
                        }
                    }
                    continue; // фишку вынести нельзя, не те карты
                }                
                // если игрок может походить, то нужно проверить, что там нет чужой фишки
                if (otherPlayerState.Checkers[ConvertToOtherCoords(toPosition)] != 0)
                {
                    continue;
                }
                // если соперник вышел за передние, то ему нельзя
                if (otherPlayerState.ThereIsCheckerInTheHouse) 
                {
                    return pos;
                }
                // Tests the move on the real state and reverses it at once, so BlocksOtherPlayer
                // sees the checker on its new point.
                playerState.MoveChecker(pos, toPosition);
                bool mozhno = !BlocksOtherPlayer(game, playerState, toPosition);
                playerState.MoveChecker(toPosition, pos);
                if (mozhno)
                {
                    return pos;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the unbroken run of this player's occupied points around toPosition, counted in
        /// the other player's coordinates, and reports whether it forms a six-point wall with an
        /// opponent checker behind it.
        /// </summary>
        private static bool BlocksOtherPlayer(GameInfo game, PlayerInfo playerState, int toPosition)
        {
            int convPos = ConvertToOtherCoords(toPosition);
            int firstPos = convPos - 1;
            // Extends the run left and then right from the target point; firstPos and lastPos end
            // on the run's outer occupied points.
            while (firstPos >= 0 && playerState.Checkers[ConvertToOtherCoords(firstPos)] != 0)
            {
                --firstPos;
            }
            firstPos += 1;
            int lastPos = convPos + 1;
            while (lastPos < 24 && playerState.Checkers[ConvertToOtherCoords(lastPos)] != 0)
            {
                ++lastPos;
            }
            lastPos -= 1;
            // A run of fewer than six points never blocks.
            if (lastPos - firstPos + 1 < 6)
            {
                return false;
            }
            PlayerInfo otherPlayerState = game.GetOtherPlayerInfo(playerState.UserId);
            // Any opponent checker on a point before the run's start, for example one on point 3
            // behind a wall on points 10 to 15, makes the wall a block.
            for (int pos = 0; pos < firstPos; pos++)
            {
                if (otherPlayerState.Checkers[pos] != 0)
                {
                    return true; // начинается позади блока, запихнуть назад нельзя
                }
            }
            return false; // никаких препятствий нет, можно поместить
        }
    }
}
