/*
 * A move of Points pips from FromIndex; negative pips undo, and a ToIndex past 24 bears off.
 */
namespace BackGammon.Backend.Shared.Model
{
    public class MoveInfo
    {
        public int FromIndex { get; set; }
        public int Points { get; set; }
        public int SequenceNumber { get; set; }

        public int ToIndex { get { return FromIndex + Points; } }
    }
}
