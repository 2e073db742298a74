/*
 * Per-game settings, here only the timeout applied to each move.
 */
namespace BackGammon.Backend.Shared.Model
{
    public class GameConfiguration
    {
        public int MoveTimeoutPerMove { get; set; }
    }
}
