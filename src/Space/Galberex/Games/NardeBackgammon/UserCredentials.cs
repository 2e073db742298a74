/*
 * A user's login data; Board compares Id with players' UserId as text.
 */
namespace Space.Galberex.Games.NardeBackgammon
{
    public class UserCredentials
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public string Id { get; set; }
        public string AccessToken { get; set; }
    }
}
