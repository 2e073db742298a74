/*
 * A type with no members.
 */
namespace Space.Galberex.Games.NardeBackgammon
{
    public class RestService
    {
    }
}
