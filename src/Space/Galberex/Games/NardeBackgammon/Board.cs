/*
 * Draws the game as text and turns input into events. UpdateShownInfo rebuilds every label and
 * recomputes IsAwaitingMove, and MakeMove or UndoMove accept a move only while that flag is set
 * and the move tree allows it. An accepted move is raised through OnStartMove, with true for
 * moveRemotely, before MoveCheckers plays it back and raises OnFinishMove; the game itself is not
 * changed here. Each call reads DataHolder.Instance.Game afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BackGammon.Backend.Shared.Model;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Space.Galberex.Games.NardeBackgammon
{
    /// <summary>
    /// The board, drawn from DataHolder.Instance.Game: each player's checkers per point of its own
    /// numbering (0 is its head, 24 borne off), the dice, whose turn it is and the moves that the
    /// awaiting player may make next.
    /// </summary>
    public class Board : MonoBehaviour
    {
        private const float MoveSeconds = 0.5f;

        /// <summary>
        /// Both label arrays are indexed like Game.Players.
        /// </summary>
        public Text[] playerLabels;
        public Text[] diceLabels;
        public Text turnLabel;
        public Text movesLabel;

        /// <summary>
        /// Empty default handlers let the events be raised with no subscriber.
        /// </summary>
        public event Action<List<MoveInfo>, bool> OnStartMove = (moves, moveRemotely) => { };
        public event Action OnFinishMove = () => { };
        public event Action<int> OnStartDiceRoll = (playerIndex) => { };

        /// <summary>
        /// Computed in UpdateShownInfo; MakeMove and UndoMove rely on its last value.
        /// </summary>
        public bool IsAwaitingMove { get; set; }

        private PlayerInfo ActivePlayer
        {
            get { return DataHolder.Instance.Game.Players[DataHolder.Instance.Game.ActivePlayerIndex]; }
        }

        private void Start()
        {
            UpdateShownInfo();
        }

        public void UpdateShownInfo()
        {
            var game = DataHolder.Instance.Game;
            for (int i = 0; i < game.Players.Count; i++)
            {
                var player = game.Players[i];
                // Points 0 to 23 that hold checkers, for example "0:13 5:2".
                var points = Enumerable.Range(0, 24).Where(point => player.Checkers[point] > 0).Select(point => $"{point}:{player.Checkers[point]}");
                playerLabels[i].text = $"{player.Name}  {string.Join(" ", points)}  off:{player.Checkers[24]}";
                ShowDice(i);
            }
            var active = ActivePlayer;
            // Until the dice are cast, LastMovePath is the previous turn's, and the tree may be gone.
            var node = active.DiceIsCast ? active.MoveTree.GetNodeForPath(active.LastMovePath) : null;
            // The && chain reads node.IsLeaf only after DiceIsCast is true, so the null node is
            // not dereferenced.
            IsAwaitingMove = game.State == GameState.Active && active.DiceIsCast && !node.IsLeaf &&
                             (!game.IsRemote || active.UserId.ToString() == DataHolder.Instance.Credentials.Id);
            turnLabel.text = game.State == GameState.Finished ? "Game over" :
                game.State == GameState.DefineWhoStarts ? $"{active.Name} to cast who starts" :
                $"{active.Name} to {(active.DiceIsCast ? "move" : "roll")}";
            movesLabel.text = IsAwaitingMove ? string.Join(" ", node.Children.Select(child => $"{child.Move.FromIndex}+{child.Move.Points}")) : string.Empty;
        }

        /// <summary>
        /// Shows the moves one by one, then raises OnFinishMove.
        /// </summary>
        public void MoveCheckers(List<MoveInfo> moves)
        {
            var sequence = DOTween.Sequence();
            foreach (var move in moves)
            {
                // Each callback uses its own move; a ToIndex past 24 shows as 24, so 22+5 reads
                // "22 -> 24".
                sequence.AppendCallback(() => { movesLabel.text = $"Moved {move.FromIndex} -> {Math.Min(move.ToIndex, 24)}"; });
                sequence.AppendInterval(MoveSeconds);
            }
            // Runs after the last interval; with no moves, it runs as soon as the sequence plays.
            sequence.AppendCallback(() => { OnFinishMove(); });
        }

        public void StopRoll(int playerIndex)
        {
            ShowDice(playerIndex);
        }

        public void ShowRollDice(int playerIndex, GameState state)
        {
            ShowDice(playerIndex);
        }

        public void SetupDiceAfterRoll(PlayerInfo player)
        {
            ShowDice(DataHolder.Instance.Game.Players.FindIndex(p => p.UserId == player.UserId));
        }

        /// <summary>
        /// The placeholder stays until ShowDice redraws this player's dice.
        /// </summary>
        public void RollDice(int playerIndex)
        {
            diceLabels[playerIndex].text = "rolling...";
            OnStartDiceRoll(playerIndex);
        }

        public void MakeMove(int fromIndex, int points)
        {
            var player = ActivePlayer;
            // Uses the same match as TryMoveCheckersAsync: start point and pips among the children
            // of the node at LastMovePath.
            if (!IsAwaitingMove || !player.MoveTree.GetNodeForPath(player.LastMovePath).Children.Any(child => child.Move.FromIndex == fromIndex && child.Move.Points == points))
            {
                Debug.Log($"Move {fromIndex}+{points} is not possible");
                return;
            }
            StartMove(new MoveInfo { FromIndex = fromIndex, Points = points });
        }

        public void UndoMove()
        {
            var player = ActivePlayer;
            if (!IsAwaitingMove || player.MoveSequence.Count == 0)
            {
                Debug.Log("There is no move to undo");
                return;
            }
            var last = player.MoveSequence[player.MoveSequence.Count - 1];
            // Builds the undo form that TryMoveCheckersAsync accepts: after 0+6 this is 6 with -6.
            StartMove(new MoveInfo { FromIndex = last.ToIndex, Points = -last.Points });
        }

        private void StartMove(MoveInfo move)
        {
            var moves = new List<MoveInfo> { move };
            // Listeners hear of the move before its playback starts.
            OnStartMove(moves, true);
            MoveCheckers(moves);
        }

        private void ShowDice(int playerIndex)
        {
            var dice = DataHolder.Instance.Game.Players[playerIndex].Dice;
            // A FirstDie of 0 shows "-"; a SecondDie of 0 shows one die, as while deciding who
            // starts.
            diceLabels[playerIndex].text = dice.FirstDie == 0 ? "-" : dice.SecondDie == 0 ? $"{dice.FirstDie}" : $"{dice.FirstDie} {dice.SecondDie}";
        }
    }
}
