namespace Cyverex.CommonUI
{
    using System;

    /// <summary>
    /// Wrapper class for the old and new values of a dependency property.
    /// </summary>
    /// <typeparam name="T">Type of value.</typeparam>
    public class PropertyChangedEventArgs<T> : EventArgs
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyChangedEventArgs{T}"/> class.
        /// </summary>
        /// <param name="oldValue">Old value of the dependency property.</param>
        /// <param name="newValue">New value of the dependency property.</param>
        public PropertyChangedEventArgs(T oldValue, T newValue)
        {
            // Both values are stored as passed, with no null check, so null is accepted for
            // reference types; the private setters keep them fixed after construction.
            OldValue = oldValue;
            NewValue = newValue;
        }
        #endregion

        /// <summary>
        /// Gets the new value of the dependency property
        /// </summary>
        public T NewValue { get; private set; }

        /// <summary>
        /// Gets the old value of the dependency property.
        /// </summary>
        public T OldValue { get; private set; }
    }
}
