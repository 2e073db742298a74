/*
 * Abstracts casting a single die, so the game rules can use any source.
 */
using System.Threading.Tasks;

namespace BackGammon.Backend.Shared.Helpers
{
    public interface IRandomDiceProvider
    {
        Task<int> CastDieAsync();
    }
}
