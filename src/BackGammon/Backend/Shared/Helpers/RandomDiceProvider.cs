/*
 * Casts a die from one shared Random, which is locked because Random is not meant for concurrent
 * calls; Next(1, 7) yields 1 to 6.
 */
using System;
using System.Threading.Tasks;

namespace BackGammon.Backend.Shared.Helpers
{
    public class RandomDiceProvider : IRandomDiceProvider
    {
        private readonly Random random = new Random();

        public Task<int> CastDieAsync()
        {
            lock (random)
            {
                return Task.FromResult(random.Next(1, 7));
            }
        }
    }
}
