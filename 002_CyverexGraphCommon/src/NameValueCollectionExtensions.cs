using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace Cyverex.Graph.Common
{
    /// <summary>
    /// Extensions for the NameValueCollection class
    /// </summary>
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// Returns the query-string representation of the NameValueCollection. 
        /// </summary>
        /// <param name="nvc">NameValueCollection to represent as a QueryString</param>
        /// <returns>A querystring formatted string containing same parameters as the NVC.</returns>
        public static string ToQueryString(this NameValueCollection nvc)
        {
            ExceptionHelper.CheckArgumentNotNull(nvc, "nvc");

            // No keys gives an empty string, so UriBuilder produces no "?".
            if (nvc.AllKeys.Length == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (string key in nvc.AllKeys)
            {
                // Each value of a repeated key becomes its own pair, for example "x=1&x=2".
                foreach (string value in nvc.GetValues(key))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append("&");
                    }
                    // Values are fully escaped, then "/" is restored, so "a b/c" is written as
                    // "a%20b/c".
                    sb.AppendFormat("{0}={1}", Uri.EscapeUriString(key), Uri.EscapeDataString(value).Replace("%2f", "/").Replace("%2F", "/"));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds to the existing values; existing entries with the same key are kept.
        /// </summary>
        public static void FromDictionary(this NameValueCollection nvc, IDictionary<string, string> dictionary)
        {
            ExceptionHelper.CheckArgumentNotNull(nvc, "nvc");
            ExceptionHelper.CheckArgumentNotNull(dictionary, "dictionary");

            foreach (var kpv in dictionary)
            {
                nvc.Add(kpv.Key, kpv.Value);
            }
        }
    }
}
