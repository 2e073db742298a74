/*
 * One player's side of the board in that player's own numbering: Checkers[0] is the head where all
 * 15 checkers start, and Checkers[24] is the borne-off pile. Besides the position, it carries the
 * per-turn record that GameInfo keeps: dice, move tree, chosen path and moves. DeepCopy gives
 * fresh lists and a fresh move tree, so a copy can be played out without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BackGammon.Backend.Shared.Model
{
    public class PlayerInfo
    {
        internal const int BorneOff = 24;
        internal const int CheckersCount = 15;

        public long UserId { get; set; }
        public string Name { get; set; }
        public List<int> Checkers { get; set; }
        public int TakenFromHead { get; set; }
        public int TotalMovesDone { get; set; }
        public DiceInfo Dice { get; set; }
        public bool DiceIsCast { get; set; }
        public List<List<int>> MaxMoveCombinations { get; set; }
        /// <summary>
        /// Left out of JSON, so a player read from JSON has the constructor's empty tree, while
        /// LastMovePath still arrives.
        /// </summary>
        [JsonIgnore]
        public MoveTreeNode MoveTree { get; set; }
        public List<int> LastMovePath { get; set; }
        public List<MoveInfo> MoveSequence { get; set; }
        public int TimeToMakeMove { get; set; }
        public DateTime MoveStartTime { get; set; }

        public PlayerInfo()
        {
            // 25 slots: points 0 to 23 plus the borne-off count.
            Checkers = new List<int>(new int[BorneOff + 1]);
            Checkers[0] = CheckersCount;
            Dice = new DiceInfo();
            MaxMoveCombinations = new List<List<int>>();
            MoveTree = new MoveTreeNode();
            LastMovePath = new List<int>();
            MoveSequence = new List<MoveInfo>();
        }

        /// <summary>
        /// True when no checker is on points 0 to 17, meaning all are on 18 to 23 or borne off.
        /// </summary>
        public bool InTheHouse
        {
            get { return CountCheckers(0, 18) == 0; }
        }

        public bool ThereIsCheckerInTheHouse
        {
            get { return CountCheckers(18, BorneOff) > 0; }
        }

        /// <summary>
        /// Targets past 24 land in the borne-off slot; TakenFromHead counts checkers leaving 0 and
        /// drops when one returns there, as an undo does.
        /// </summary>
        public void MoveChecker(int from, int to)
        {
            from = Math.Min(from, BorneOff);
            to = Math.Min(to, BorneOff);
            Checkers[from]--;
            Checkers[to]++;
            if (from == 0)
            {
                TakenFromHead++;
            }
            if (to == 0)
            {
                TakenFromHead--;
            }
        }

        /// <summary>
        /// Compares all 25 slots, including the borne-off count.
        /// </summary>
        public bool IsEqualOnAndOffBoard(PlayerInfo other)
        {
            for (int i = 0; i <= BorneOff; i++)
            {
                if (Checkers[i] != other.Checkers[i])
                {
                    return false;
                }
            }
            return true;
        }

        public PlayerInfo DeepCopy()
        {
            var copy = (PlayerInfo)MemberwiseClone();
            copy.Checkers = new List<int>(Checkers);
            copy.Dice = new DiceInfo { FirstDie = Dice.FirstDie, SecondDie = Dice.SecondDie };
            copy.MaxMoveCombinations = new List<List<int>>();
            foreach (var combination in MaxMoveCombinations)
            {
                copy.MaxMoveCombinations.Add(new List<int>(combination));
            }
            copy.MoveTree = new MoveTreeNode();
            MoveTree.CopyDataTo(copy.MoveTree);
            copy.LastMovePath = new List<int>(LastMovePath);
            copy.MoveSequence = new List<MoveInfo>();
            foreach (var move in MoveSequence)
            {
                copy.MoveSequence.Add(new MoveInfo { FromIndex = move.FromIndex, Points = move.Points, SequenceNumber = move.SequenceNumber });
            }
            return copy;
        }

        /// <summary>
        /// Half-open range: CountCheckers(0, 18) covers points 0 to 17.
        /// </summary>
        private int CountCheckers(int from, int to)
        {
            int count = 0;
            for (int i = from; i < to; i++)
            {
                count += Checkers[i];
            }
            return count;
        }
    }
}
