namespace Cyverex.CommonUI
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Provides a value converter to convert a boolean value to a value (0 or 180) in such way that, for example, a toggle
    /// button can visually show the direction.
    /// </summary>
#pragma warning disable CA1716 // Identifiers should not match keywords
    [ValueConversion(typeof(bool), typeof(double))]
    public class ToggleButtonEnabledToRotateConverter : IValueConverter
#pragma warning restore CA1716 // Identifiers should not match keywords
    {
        /// <summary>
        /// Gets or sets a value indicating whether the direction shown will be reversed.
        /// </summary>
        public bool Reverse { get; set; }

        #region Public Methods
        /// <summary>
        /// Converts the input value to a value indicating the rotation for the toggle button.
        /// </summary>
        /// <param name="value">Value indicating whether the button has been toggled on or off.</param>
        /// <returns>Converted value indicating the rotation for the button.</returns>
#pragma warning disable CA1062 // Validate arguments of public methods
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
#pragma warning restore CA1062 // Validate arguments of public methods
        {
            // A null or non-boolean value, such as an unset nullable, is not treated as an error
            // and always maps to 0.0.
            if (!(value is bool isTrue))
            {
                // Returned as a double literal rather than the int 0 so every result matches the
                // double type declared in ValueConversion.
                return 0.0;
            }

            // XOR lets Reverse flip the mapping: true gives 0 and false gives 180, while with
            // Reverse set true gives 180 and false gives 0.
            return (isTrue ^ Reverse) ? 0.0 : 180.0;
        }
#pragma warning disable CA1062 // Validate arguments of public methods

        /// <summary>
        /// Converts the rotation value back to a boolean value indicating whether the toggle button is checked or not.
        /// </summary>
        /// <param name="value">Button rotation value</param>
        /// <returns>Converted value indicating whether the toggle button is checked or not.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
#pragma warning restore CA1062 // Validate arguments of public methods
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
