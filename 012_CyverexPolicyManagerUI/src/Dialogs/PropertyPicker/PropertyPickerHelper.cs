/*
 * Sorts property-list strings by whether they start with '#'. Null, empty or whitespace strings
 * fail both checks, so they are neither generic nor advanced.
 */
using System;

namespace Cyverex.PolicyManagerUI.Dialogs.PropertyPicker
{
    class PropertyPickerHelper
    {
        public static bool IsGenericPropListString(string str)
        {
            return !String.IsNullOrWhiteSpace(str) && !str.StartsWith("#");
        }
        public static bool IsAdvancedPropListString(string str)
        {
            return !String.IsNullOrWhiteSpace(str) && str.StartsWith("#");
        }
    }
}
