/*
 * Static guard methods that throw ArgumentNullException or ArgumentException when a check fails
 * and otherwise return with no effect, plus a helper that chooses the error text to report for an
 * exception.
 */
using System;

namespace Cyverex.Graph.Common
{
    public static class ExceptionHelper
    {
        public static void CheckArgumentNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// The delegate is invoked once per call; a null func throws NullReferenceException instead
        /// of an argument exception.
        /// </summary>
        public static void CheckArgumentIsTrue(Func<bool> func, string name)
        {
            if (!func())
            {
                // The single-string ArgumentException constructor takes a message, so name becomes
                // the message text rather than the parameter name.
                throw new ArgumentException(name);
            }
        }

        public static void CheckArgumentIsTrue(bool expr, string name)
        {
            if (!expr)
            {
                throw new ArgumentException(name);
            }
        }

        public static void CheckArgumentIsFalse(Func<bool> func, string name)
        {
            if (func())
            {
                throw new ArgumentException(name);
            }
        }

        public static void CheckArgumentIsFalse(bool expr, string name)
        {
            if (expr)
            {
                throw new ArgumentException(name);
            }
        }

        /// <summary>
        /// The directory server's extended message when it gave one, else the exception's message.
        /// </summary>
        public static string GetLDAPErrorOrDefault(Exception exception)
        {
            // An extended message that is empty or whitespace counts as absent and falls through
            // to the general message.
            if (exception is System.DirectoryServices.DirectoryServicesCOMException directoryError && !string.IsNullOrWhiteSpace(directoryError.ExtendedErrorMessage))
            {
                return directoryError.ExtendedErrorMessage;
            }

            // A null exception yields null instead of throwing.
            return exception?.Message;
        }
    }
}
