/*
 * Runs a two-player game. The constructor opens the who-starts phase, and TryCastDiceAsync and
 * TryMoveCheckersAsync advance it, each returning false for a request that the state or player
 * does not allow. In play, a cast rolls two dice and calls MoveValidator.CalcMaxPossibleMove,
 * after which moves are accepted only as steps down the player's MoveTree. Reaching a leaf passes
 * the turn, and bearing off all checkers ends the game.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Helpers;

namespace BackGammon.Backend.Shared.Model
{
    /// <summary>
    /// A game and its rules: the same code decides a local game on the client and a remote one on
    /// the server.
    /// </summary>
    public class GameInfo
    {
        /// <summary>
        /// Shared with DeepCopy's copy; null in a game made with the parameterless constructor.
        /// </summary>
        private IRandomDiceProvider diceProvider;

        public long GameId { get; set; }
        public List<PlayerInfo> Players { get; set; }
        public bool IsRemote { get; set; }
        public GameState State { get; set; }
        public long ActivePlayerId { get; set; }
        public long WinnerId { get; set; }
        public GameConfiguration Configuration { get; set; }

        public int ActivePlayerIndex
        {
            get { return Players.FindIndex(player => player.UserId == ActivePlayerId); }
        }

        public GameInfo()
        {
            Players = new List<PlayerInfo>();
            Configuration = new GameConfiguration();
        }

        public GameInfo(IRandomDiceProvider diceProvider, PlayerInfo first, PlayerInfo second) : this()
        {
            this.diceProvider = diceProvider;
            Players.Add(first);
            Players.Add(second);
            State = GameState.DefineWhoStarts;
            ActivePlayerId = first.UserId;
            first.MoveStartTime = second.MoveStartTime = DateTime.UtcNow;
        }

        public PlayerInfo GetPlayerInfo(long playerId)
        {
            return Players.Find(player => player.UserId == playerId);
        }

        /// <summary>
        /// With two players this is the opponent; an id that is not in the game yields Players[0].
        /// </summary>
        public PlayerInfo GetOtherPlayerInfo(long playerId)
        {
            return Players.Find(player => player.UserId != playerId);
        }

        /// <summary>
        /// MemberwiseClone shares the dice provider; Players and Configuration are rebuilt so the
        /// copy changes independently.
        /// </summary>
        public GameInfo DeepCopy()
        {
            var copy = (GameInfo)MemberwiseClone();
            copy.Players = Players.ConvertAll(player => player.DeepCopy());
            copy.Configuration = new GameConfiguration { MoveTimeoutPerMove = Configuration.MoveTimeoutPerMove };
            return copy;
        }

        public async Task<bool> TryCastDiceAsync(long playerId)
        {
            var player = GetPlayerInfo(playerId);
            if (player == null || player.DiceIsCast)
            {
                return false;
            }
            // In this phase any player who has not cast may cast, whoever is active, and SecondDie
            // stays 0.
            if (State == GameState.DefineWhoStarts)
            {
                player.Dice = new DiceInfo { FirstDie = await diceProvider.CastDieAsync() };
                player.DiceIsCast = true;
                DefineWhoStarts();
                return true;
            }
            if (State != GameState.Active || ActivePlayerId != playerId)
            {
                return false;
            }
            player.Dice = new DiceInfo
            {
                FirstDie = await diceProvider.CastDieAsync(),
                SecondDie = await diceProvider.CastDieAsync()
            };
            player.DiceIsCast = true;
            player.LastMovePath.Clear();
            player.MoveSequence.Clear();
            player.TakenFromHead = 0;
            MoveValidator.CalcMaxPossibleMove(this, player);
            // A leaf root leaves no move to make, so the turn passes at once and the cast still
            // succeeds.
            if (player.MoveTree.IsLeaf)
            {
                PassTurn(player);
            }
            return true;
        }

        public Task<bool> TryMoveCheckersAsync(long playerId, List<MoveInfo> moves)
        {
            var player = GetPlayerInfo(playerId);
            if (State != GameState.Active || ActivePlayerId != playerId || !player.DiceIsCast)
            {
                return Task.FromResult(false);
            }
            // If a move is rejected, the earlier moves in the list stay applied.
            foreach (var move in moves)
            {
                // Negative pips undo the last move, starting where that move ended. Example: after
                // 3+5 the undo is 8 with -5, which moves a checker from 8 back to 3; after a
                // bear-off of 22+5 the undo starts at 27, which MoveChecker clamps to 24.
                if (move.Points < 0)
                {
                    int last = player.MoveSequence.Count - 1;
                    if (last < 0 || player.MoveSequence[last].ToIndex != move.FromIndex || player.MoveSequence[last].Points != -move.Points)
                    {
                        return Task.FromResult(false);
                    }
                    player.MoveChecker(move.FromIndex, player.MoveSequence[last].FromIndex);
                    player.MoveSequence.RemoveAt(last);
                    // LastMovePath and MoveSequence hold one entry per move, so dropping the last
                    // of both steps back to the parent node.
                    player.LastMovePath.RemoveAt(last);
                    continue;
                }
                // The children of the node reached so far are the moves allowed next, matched by
                // start point and pips.
                var node = player.MoveTree.GetNodeForPath(player.LastMovePath);
                int child = node.Children.FindIndex(c => c.Move.FromIndex == move.FromIndex && c.Move.Points == move.Points);
                if (child < 0)
                {
                    return Task.FromResult(false);
                }
                player.MoveChecker(move.FromIndex, move.ToIndex);
                player.LastMovePath.Add(child);
                player.MoveSequence.Add(new MoveInfo { FromIndex = move.FromIndex, Points = move.Points, SequenceNumber = player.MoveSequence.Count });
                // The winner stays ActivePlayerId, and the remaining moves are not processed.
                if (player.Checkers[PlayerInfo.BorneOff] == PlayerInfo.CheckersCount)
                {
                    State = GameState.Finished;
                    WinnerId = playerId;
                    player.DiceIsCast = false;
                    break;
                }
                // After a leaf the turn has passed, so later moves in the list are ignored.
                if (node.Children[child].IsLeaf)
                {
                    PassTurn(player);
                    break;
                }
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// While a player has not cast, that player is the one to act; once both have, a tie casts
        /// again and otherwise the higher die starts.
        /// </summary>
        private void DefineWhoStarts()
        {
            var waiting = Players.Find(player => !player.DiceIsCast);
            if (waiting != null)
            {
                ActivePlayerId = waiting.UserId;
                return;
            }
            // Both flags clear: after a tie both players cast again; otherwise the starter casts
            // again to get two dice.
            Players.ForEach(player => player.DiceIsCast = false);
            int first = Players[0].Dice.FirstDie;
            int second = Players[1].Dice.FirstDie;
            // Example: 4 against 6 makes Players[1] start; 3 against 3 makes Players[0] active but
            // keeps the DefineWhoStarts state.
            var starter = first >= second ? Players[0] : Players[1];
            ActivePlayerId = starter.UserId;
            if (first != second)
            {
                State = GameState.Active;
                starter.MoveStartTime = DateTime.UtcNow;
            }
        }

        private void PassTurn(PlayerInfo player)
        {
            player.TotalMovesDone++;
            player.DiceIsCast = false;
            var other = GetOtherPlayerInfo(player.UserId);
            ActivePlayerId = other.UserId;
            other.MoveStartTime = DateTime.UtcNow;
        }
    }
}
