/*
 * A roll's two dice; while deciding who starts, only FirstDie is set.
 */
namespace BackGammon.Backend.Shared.Model
{
    public class DiceInfo
    {
        public int FirstDie { get; set; }
        public int SecondDie { get; set; }

        public bool IsDouble { get { return FirstDie == SecondDie; } }
    }
}
