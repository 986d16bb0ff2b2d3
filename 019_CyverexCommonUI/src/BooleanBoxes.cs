namespace Cyverex.CommonUI
{
    /// <summary>
    /// Provides cached boxed boolean values.
    /// </summary>
    internal static class BooleanBoxes
    {
        #region Private Fields
        /// <summary>
        /// Boxed false value.
        /// </summary>
        private static object falseBox = false;

        /// <summary>
        /// Boxed true value.
        /// </summary>
        private static object trueBox = true;
        #endregion

        #region Public Methods
        /// <summary>
        /// Box the given boolean value.
        /// </summary>
        /// <param name="value">Boolean value to box.</param>
        /// <returns>Boxed value.</returns>
        internal static object Box(bool value)
        {
            // Returns one of two shared instances, so repeated calls allocate no new boxes and
            // Box(true) is always the same reference as TrueBox.
            if (value)
            {
                return TrueBox;
            }
            else
            {
                return FalseBox;
            }
        }
        #endregion

        #region Internal Properties
        /// <summary>
        /// Gets a boxed false value.
        /// </summary>
        internal static object FalseBox
        {
            get
            {
                // Hands out the same boxed instance on every call rather than boxing false again.
                return falseBox;
            }
        }

        /// <summary>
        /// Gets a boxed true value.
        /// </summary>
        internal static object TrueBox
        {
            get
            {
                return trueBox;
            }
        }
        #endregion
    }
}
