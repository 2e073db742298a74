/*
 * Game phases: casting for who starts, play, then finished.
 */
namespace BackGammon.Backend.Shared.Model
{
    public enum GameState
    {
        DefineWhoStarts,
        Active,
        Finished
    }
}
