/*
 * Walks every index tuple of an array of any rank, in the manner of an odometer.
 */
using System;

namespace System.ArrayExtensions
{
    internal class ArrayTraverse
    {
        public int[] Position;
        private int[] maxLengths;

        public ArrayTraverse(Array array)
        {
            maxLengths = new int[array.Rank];
            for (int i = 0; i < array.Rank; ++i)
            {
                maxLengths[i] = array.GetLength(i) - 1;
            }

            // The walk starts at index zero in every dimension.
            Position = new int[array.Rank];
        }

        /// <summary>
        /// Advances the first dimension that is not yet at its maximum and resets all lower ones,
        /// so a 2x3 array yields (0,0),(1,0),(0,1),(1,1),(0,2),(1,2); returns false after the last
        /// tuple.
        /// </summary>
        public bool Step()
        {
            for (int i = 0; i < Position.Length; ++i)
            {
                if (Position[i] < maxLengths[i])
                {
                    Position[i]++;
                    for (int j = 0; j < i; j++)
                    {
                        Position[j] = 0;
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
