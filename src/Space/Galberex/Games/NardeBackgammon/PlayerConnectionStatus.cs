/*
 * A player's connection: connected or disconnected.
 */
namespace Space.Galberex.Games.NardeBackgammon
{
    public enum PlayerConnectionStatus
    {
        Connected,
        Disconnected
    }
}
