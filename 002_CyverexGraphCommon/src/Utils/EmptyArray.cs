namespace Cyverex.Graph.Common.Utils
{
    public static class EmptyArray<T>
    {
        /// <summary>
        /// One shared zero-length array per element type, used instead of allocating new empty
        /// arrays.
        /// </summary>
        public static readonly T[] Instance = new T[0];
    }
}
