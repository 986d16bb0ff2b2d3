/*
 * Reduces message items or severities to the single worst severity, where error outranks warning
 * and warning outranks none. It also copies the error and warning messages stored under a
 * credentials GraphObject's "messages" key into executionError objects. It converts a
 * passwordCredential into a NetworkCredential.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions
{
    public static class CredentialsExtensions
    {
        /// <summary>
        /// A null or empty sequence gives none. Unlike the severity overload, null input here does
        /// not throw.
        /// </summary>
        public static severity ConsolidateSeverity(this IEnumerable<messageItem> messageItems)
        {
            if (messageItems == null)
            {
                return severity.none;
            }

            if (messageItems.Any(a => a.severity == severity.error))
            {
                return severity.error;
            }

            if (messageItems.Any(a => a.severity == severity.warning))
            {
                return severity.warning;
            }

            // default is none
            return severity.none;
        }

        /// <summary>
        /// EnsureArg rejects a null sequence. For example, [warning, none, error] gives error, and
        /// [none, none] gives none.
        /// </summary>
        public static severity ConsolidateSeverity(this IEnumerable<severity> severityItems)
        {
            EnsureArg.IsNotNull(severityItems, nameof(severityItems));

            if (severityItems.Any(a => a == severity.error))
            {
                return severity.error;
            }
            if (severityItems.Any(a => a == severity.warning))
            {
                return severity.warning;
            }

            return severity.none;
        }

        public static GraphObject[] GetCredentialsErrors(this GraphObject credentials)
        {
            EnsureArg.IsNotNull(credentials, nameof(credentials));

            // If the "messages" entry is absent, this is null and both queries below yield null
            // through the null-conditional chain. An item without a severity counts as none and is
            // skipped.
            var messages = credentials.Get<IEnumerable<GraphObject>>("messages");

            var errors = new List<GraphObject>();

            // Errors
            var errorItems = messages?.Where(item => item.Get("severity", severity.none) == severity.error)?.Select(item => new executionError
            {
                message = item.Get<string>("message")
            })?.ToArray();
            // Errors are added before warnings, so the result lists all errors first. Both kinds
            // become an executionError with only the message copied, so the severity is lost.
            if (errorItems != null)
            {
                errors.AddRange(errorItems);
            }

            // Warnings
            var warningItems = messages?.Where(item => item.Get("severity", severity.none) == severity.warning)?.Select(item => new executionError
            {
                message = item.Get<string>("message")
            })?.ToArray();
            if (warningItems != null)
            {
                errors.AddRange(warningItems);
            }

            // If we found no errors return null
            if (errors.Any() == false)
            {
                // When no error or warning messages exist, null is returned instead of an empty
                // array, so callers must test for null.
                return null!;
            }

            return errors.ToArray();
        }

        /// <summary>
        /// A null credential gives null. Otherwise its name and password become the
        /// NetworkCredential's user name and password.
        /// </summary>
        public static NetworkCredential GetNetworkCredential(this passwordCredential credentials)
        {
            if (credentials == null)
            {
                return null!;
            }

            return new NetworkCredential(credentials.name, credentials.password);
        }
    }
}
