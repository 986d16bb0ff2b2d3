namespace Cyverex.Suspend
{
    using System;
    using System.DirectoryServices;

    /// <summary>
    /// Action with option pair
    /// </summary>
    /// <typeparam name="TKey">Option key type</typeparam>
    /// <typeparam name="TValue">Option value type</typeparam>
    /// <param name="key">Option key</param>
    /// <param name="value">Option value</param>
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    /// <summary>
    /// Option value type
    /// </summary>
    public enum OptionValueType
    {
        /// <summary>
        /// Option doesn't require value
        /// </summary>
        None,

        /// <summary>
        /// Option value is optional
        /// </summary>
        Optional,

        /// <summary>
        /// Option value is required
        /// </summary>
        Required,
    }
}
