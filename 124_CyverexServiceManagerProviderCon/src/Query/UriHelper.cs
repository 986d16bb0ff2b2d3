using System;


namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Uri helper object
    /// </summary>
    public static class UriHelper
    {
        /// <summary>
        /// Escape hazardous Uri values
        /// </summary>
        /// <param name="value">Escape data string value</param>
        /// <returns>Escaped value</returns>
        public static string EscapeValue(this string value)
        {
            // Single quotes are doubled for OData string literals before URI escaping. Example:
            // "O'Neil" becomes "O%27%27Neil".
            return Uri.EscapeDataString(value.Replace("'", "''"));
        }
    }
}
