using BackGammon.Backend.Shared.Model;

namespace Space.Galberex.Games.NardeBackgammon
{
    /// <summary>
    /// Points held minus the pips still to go: spreads the checkers and races them home.
    /// </summary>
    public class PipCountEvaluator : IEvaluator
    {
        public double Evaluate(GameInfo game, PlayerInfo state)
        {
            int pointsHeld = 0;
            int pipCount = 0;
            for (int point = 0; point < 24; point++)
            {
                if (state.Checkers[point] > 0)
                {
                    pointsHeld++;
                }
                pipCount += state.Checkers[point] * (24 - point);
            }
            return pointsHeld - pipCount;
        }
    }
}
