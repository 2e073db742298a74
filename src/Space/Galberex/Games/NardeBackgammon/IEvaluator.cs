using BackGammon.Backend.Shared.Model;

namespace Space.Galberex.Games.NardeBackgammon
{
    /// <summary>
    /// Rates a position of the player's: higher is better for that player.
    /// </summary>
    public interface IEvaluator
    {
        double Evaluate(GameInfo game, PlayerInfo state);
    }
}
