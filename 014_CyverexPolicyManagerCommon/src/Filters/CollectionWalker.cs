using System;

namespace Cyverex.PolicyManager.Common.Filters
{    
    /// <summary>
    /// Rudimentary collection walking class
    /// </summary>
    public sealed class CollectionWalker<T> where T : class
    {
        // List items.
        private readonly T[] items;
        /// <summary>
        /// One past the last index the walker may read; it is never beyond the array length.
        /// </summary>
        private readonly int endPosition;

        internal CollectionWalker(T[] items)
        {
            if (items == null)
                throw new ArgumentNullException("items");
            this.items = items;
            this.endPosition = items.Length;
        }

        /// <summary>
        /// Restricts reading to the range from index to index+length; negative values are not
        /// checked, so they fail later on access.
        /// </summary>
        public CollectionWalker(T[] items, int index, int length)
        {
            if (items == null)
                throw new ArgumentNullException("items");
            if ((index + length) > items.Length)
                throw new ArgumentException("index");

            this.items = items;
            CurrentPosition = index;
            this.endPosition = index + length;
        }

        /// <summary>
        /// Collection of items
        /// </summary>
        public T[] Items
        {
            get { return items; }
        }

        /// <summary>
        /// Current location in the list.
        /// </summary>
        public int CurrentPosition { get; private set; }

        /// <summary>
        /// true if we've hit the end of the list
        /// </summary>
        public bool IsEof
        {
            get
            {
                // The end is exclusive, so a walker with a length of 0 is at the end from the
                // start.
                return CurrentPosition >= endPosition;
            }
        }

        /// <summary>
        /// Returns a token and advances the pointer in the list.
        /// </summary>
        /// <returns>The token; or null if at the end of the list.</returns>
        public T Read()
        {
            int currentIndex = CurrentPosition;
            if (currentIndex < endPosition)
            {
                //Increment the current position so we always get a copy of the last token.
                CurrentPosition = currentIndex + 1;
                return items[currentIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Skips 'count' items and returns the item reached, advancing past it
        /// </summary>
        /// <param name="count">Number of items to skip</param>
        /// <returns></returns>
        public T Skip(int count)
        {
            int currentIndex = CurrentPosition;
            // Skip(0) behaves like Read; for example, from position 2, Skip(3) returns item 5 and
            // moves to position 6.
            if ((currentIndex + count) < endPosition)
            {
                CurrentPosition = currentIndex + count + 1;
                return items[currentIndex + count];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a token, but does not advance the position.
        /// </summary>
        /// <returns>The next token in the list; or null, if 
        /// we've run past the end of the array..</returns>
        public T Peak()
        {
            int currentIndex = CurrentPosition;
            if (currentIndex >= endPosition)
            {
                return null;
            }
            else
            {
                return items[currentIndex];
            }
        }

        /// <summary>
        /// Returns a previous token based on the position.
        /// </summary>
        /// <returns>null if position is at 0 or array is empty else a valid token</returns>
        public T PeakPrev()
        {
            int index = CurrentPosition - 1;
            // Checked against the whole array, not the range start, so this can return an item
            // before the start index.
            if ((index < 0) || (index >= items.Length))
                return null;
            return items[index];
        }

        /// <summary>
        /// Returns a token relative to the current position. The current
        /// position is not moved.
        /// </summary>
        /// <param name="offset">An offset relative to xthe current position.
        /// For example, to get the prior token, the offset would be
        /// -1. For the next token, it would be 1. There does not have
        /// to be any previous/next tokens; in which case, null is 
        /// returned.</param>
        /// <returns>The token at the offset, or null if no token 
        /// exists there.</returns>
        public T PeakRef(int offset)
        {
            int index = CurrentPosition + offset;
            // Bounds are the whole array, not the walker range, so an offset can reach items
            // outside it.
            if ((index < 0) || (index >= items.Length))
                return null;
            return items[index];
        }

        /// <summary>
        /// Returns a token based on the position
        /// </summary>
        /// <param name="pos">Position of the element</param>
        /// <returns></returns>
        public T PeakAt(int pos)
        {
            if ((pos < 0) || (pos >= items.Length))
                return null;
            return items[pos];
        }

        /// <summary>
        /// Find a token from the list using a given delegate
        /// </summary>
        /// <param name="start">Start position</param>
        /// <param name="predicate">Boolean function applied to each token from the start position
        /// onwards</param>
        /// <returns>-1 if nothing could be found, elsewise a valid index</returns>
        public int Find(int start, Func<T, bool> predicate)
        {
            if (start < 0)
                throw new ArgumentException("start");
            if (predicate == null)
                throw new ArgumentNullException("predicate");

            // The search stops at the end of the range; a start position past the end returns -1.
            for (int i = start; i < endPosition; i++)
            {
                if (predicate(items[i]))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Moves the position by the given amount
        /// </summary>
        /// <param name="length">+ve/-ve increment/decrement</param>
        /// <returns>-1 if the new position would be out of bounds, elsewise the previous position</returns>
        public int CorrectPosition(int length)
        {
            int currentIndex = CurrentPosition;
            int newIndex = currentIndex + length;
            // Moving exactly to the end is allowed, which leaves the walker at its end.
            if (newIndex <= endPosition && newIndex >= 0)
            {
                CurrentPosition = newIndex;
                return currentIndex;
            }

            return -1;
        }
    }
}
