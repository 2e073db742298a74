// Stand-in for the DOTween plug-in: sequences of intervals and callbacks run on the frame loop.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public static class DOTween
    {
        public static Sequence Sequence()
        {
            var sequence = new Sequence();
            FrameLoop.StartCoroutine(sequence.Run());
            return sequence;
        }
    }

    public class Sequence
    {
        private readonly List<object> steps = new List<object>();

        public Sequence AppendInterval(float interval)
        {
            steps.Add(interval);
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback)
        {
            steps.Add(callback);
            return this;
        }

        /// <summary>
        /// Waits a frame, so the steps appended after Sequence() are all there, then plays them.
        /// </summary>
        internal IEnumerator Run()
        {
            yield return null;
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i] is TweenCallback callback)
                {
                    callback();
                }
                else
                {
                    yield return new WaitForSeconds((float)steps[i]);
                }
            }
        }
    }
}
