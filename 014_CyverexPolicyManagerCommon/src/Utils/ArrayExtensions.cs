/*
 * Calls an action once for each index tuple of an array of any rank. ForEach starts at all zeros
 * and lets ArrayTraverse.Step advance the Position array; each call gets that same array, which
 * later steps overwrite.
 */
using System;

namespace Cyverex.PolicyManager.Common.Utils
{
    internal class ArrayTraverse
    {
        public int[] Position;

        private int[] maxLengths;

        public ArrayTraverse(Array array)
        {
            maxLengths = new int[array.Rank];
            for (var i = 0; i < array.Rank; ++i)
            {
                maxLengths[i] = array.GetLength(i) - 1;
            }
            Position = new int[array.Rank];
        }

        /// <summary>
        /// Bumps the first dimension still below its last index and zeroes the earlier ones, so a
        /// 2x3 array yields (0,0),(1,0),(0,1),(1,1),(0,2),(1,2).
        /// </summary>
        public bool Step()
        {
            for (var i = 0; i < Position.Length; ++i)
            {
                if (Position[i] < maxLengths[i])
                {
                    Position[i]++;
                    for (var j = 0; j < i; j++)
                    {
                        Position[j] = 0;
                    }
                    return true;

                }
            }
            return false;
        }
    }

    public static class ArrayExtensions
    {
        public static void ForEach(this Array array, Action<Array, int[]> action)
        {
            if (array.LongLength == 0)
            {
                return;
            }

            var walker = new ArrayTraverse(array);
            do
            {
                action(array, walker.Position);
            } while (walker.Step());
        }
    }
}
