/*
 * Feeds a fixed sequence of die values to code that asks an IRandomDiceProvider for casts, so each
 * roll in a test is chosen in advance; the values come out first in, first out.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Helpers;

namespace NardeBackgammon.Tests
{
    /// <summary>
    /// Casts the dice it is given, in order.
    /// </summary>
    public class ScriptedDice : IRandomDiceProvider
    {
        private readonly Queue<int> dice;

        public ScriptedDice(params int[] dice)
        {
            this.dice = new Queue<int>(dice);
        }

        /// <summary>
        /// Appended values follow any still queued from the constructor.
        /// </summary>
        public void Add(params int[] more)
        {
            foreach (var die in more)
            {
                dice.Enqueue(die);
            }
        }

        public Task<int> CastDieAsync()
        {
            // An empty queue makes Dequeue throw InvalidOperationException, so every cast a test
            // triggers must be scripted.
            return Task.FromResult(dice.Dequeue());
        }
    }
}
