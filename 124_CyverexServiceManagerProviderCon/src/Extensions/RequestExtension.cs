/*
 * Reads options from a request's context, builds option dictionaries for new requests, matches
 * action requests by name and entity type, and records per-property outcomes and messages on the
 * response. The builders and readers share the same keys ("csmclient", "skipValidation",
 * "requestTimeout", "searchSessionId", "parallelismDegree"), so a dictionary built here can be
 * read back from a request carrying it. GetOptionValues looks in ClientOptions before
 * CustomOptions, but the typed readers (boolean, string, integer, timeout) look only in
 * CustomOptions. The Add* builders change the dictionary passed in and return that same instance,
 * so calls can be chained.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions
{
    public static class RequestExtension
    {
        /// <summary>
        /// Compared against the first "csmclient" value by IsAdminPortalClient and written by
        /// CreateAdminPortalOptions; the comparison is ordinal and case-sensitive, so "Admin" does
        /// not match.
        /// </summary>
        private const string adminClientValue = "admin";

        public static bool IsAdminPortalClient(this Request request)
        {
            // Uses GetOptionValue, so a client option with this name takes precedence over a
            // custom one.
            string value = request.GetOptionValue("csmclient");
            return value != null && value == adminClientValue;
        }

        public static bool IsMatch(this ActionRequest actionRequest, string actionName, params IEdmEntityType[] entityTypes)
        {
            if (actionRequest == null)
            {
                return false;
            }

            // The action name is compared ignoring case. With no entity types given, any entity
            // type matches; otherwise the request's type must equal or derive from at least one of
            // them.
            if (actionRequest.Action.Equals(actionName, StringComparison.OrdinalIgnoreCase))
            {
                return entityTypes == null || !entityTypes.Any() || entityTypes.Any(n => actionRequest.EntityType.IsEqualOrDerivedFrom(n));
            }

            return false;
        }

        public static bool IsAnnotationRequest(this ActionRequest actionRequest, params IEdmEntityType[] entityTypes)
        {
            // Matches either of the two annotation actions, using the same entity-type filter as
            // IsMatch.
            return actionRequest.IsMatch("effectiveAnnotations", entityTypes) || actionRequest.IsMatch("getInstanceAnnotations", entityTypes);
        }

        public static IDictionary<string, StringValues> CreateAdminPortalOptions()
        {
            return new Dictionary<string, StringValues> { { "csmclient", new StringValues(adminClientValue) } };
        }

        public static IDictionary<string, StringValues> CreateSkipValidationOptions()
        {
            return new Dictionary<string, StringValues> { { "skipValidation", bool.TrueString } };
        }

        public static bool IsSkippedValidation(this Request request)
        {
            string value = request.GetOptionValue("skipValidation");
            // bool.TryParse ignores case and surrounding whitespace, so "TRUE" skips validation
            // while "yes" or "1" does not.
            return value != null && bool.TryParse(value, out bool result) && result;
        }

        public static StringValues GetOptionValues(this Request request, string name)
        {
            // A name found in ClientOptions returns from here, even with an empty value, and
            // CustomOptions is not consulted for it.
            if (request.Context?.ClientOptions != null && request.Context.ClientOptions.TryGetValue(name, out StringValues result))
            {
                return result;
            }

            if (request.Context?.CustomOptions != null && request.Context.CustomOptions.TryGetValue(name, out StringValues customValues))
            {
                return customValues;
            }

            return StringValues.Empty;
        }

        public static string GetSearchSessionId(this SearchRequest request)
        {
            return request.GetStringOption("searchSessionId");
        }

        public static int? GetParallelismDegree(this Request request)
        {
            return request.GetIntegerOption("parallelismDegree");
        }

        public static string GetOptionValue(this Request request, string name)
        {
            // Only the first value counts; a missing option gives null.
            return request.GetOptionValues(name).FirstOrDefault();
        }

        public static bool? GetBooleanOption(this Request request, string name)
        {
            StringValues value = default(StringValues);
            // The "== true" turns a missing context, missing CustomOptions or missing key into the
            // null result.
            if (request.Context?.CustomOptions?.TryGetValue(name, out value) == true)
            {
                if (!value.Any())
                {
                    return null;
                }
                bool parsed;
                // Exactly one parsable value is required: ["true"] gives true, while
                // ["true","false"] or ["maybe"] gives null.
                if (value.Count == 1 && bool.TryParse(value.First(), out parsed))
                {
                    return parsed;
                }
            }
            return null;
        }

        public static string GetStringOption(this Request request, string name)
        {
            StringValues value = default(StringValues);
            if (request.Context?.CustomOptions?.TryGetValue(name, out value) == true)
            {
                // Unlike GetOptionValue, this ignores ClientOptions and returns the first custom
                // value, or null.
                return value.FirstOrDefault();
            }
            return null;
        }

        public static int? GetIntegerOption(this Request request, string name)
        {
            StringValues value = default(StringValues);
            if (request.Context?.CustomOptions?.TryGetValue(name, out value) == true)
            {
                if (!value.Any())
                {
                    return null;
                }
                int parsed;
                // Same single-value rule as GetBooleanOption: ["8"] gives 8, while ["8.5"] or a
                // value beyond the int range fails TryParse and gives null.
                if (value.Count == 1 && int.TryParse(value.First(), out parsed))
                {
                    return parsed;
                }
            }
            return null;
        }

        public static TimeSpan? GetRequestTimeout(this Request request)
        {
            StringValues value = default(StringValues);
            // The option is parsed from its string form; a value written by CreateTimeoutOption,
            // such as 30 seconds as "00:00:30", parses back to the same TimeSpan. Unparsable or
            // missing values give null.
            if (request.Context?.CustomOptions?.TryGetValue("requestTimeout", out value) == true && TimeSpan.TryParse(value, out TimeSpan result))
            {
                return result;
            }

            return null;
        }

        public static IDictionary<string, StringValues> CreateTimeoutOption(TimeSpan timeout)
        {
            return new Dictionary<string, StringValues> { { "requestTimeout", new StringValues(timeout.ToString()) } };
        }

        public static IDictionary<string, StringValues> AddTimeoutOption(IDictionary<string, StringValues> options, TimeSpan timeout)
        {
            if (options  != null)
            {
                // Uses AddOption, so an existing "requestTimeout" entry is kept rather than
                // replaced.
                AddOption(options, "requestTimeout", timeout.ToString());
            }
            return options;
        }

        public static IDictionary<string, StringValues> AddSearchIdOption(IDictionary<string, StringValues> options, string id = null)
        {
            if (options != null)
            {
                // With no id supplied, a new GUID string becomes the search session id.
                AddOption(options, "searchSessionId", id ?? Guid.NewGuid().ToString());
            }
            return options;
        }

        public static IDictionary<string, StringValues> AddBackupOption(IDictionary<string, StringValues> options)
        {
            if (options != null)
            {
                AddOption(options, "backup", bool.TrueString);
            }
            return options;
        }

        public static IDictionary<string, StringValues> AddParallelismOption(IDictionary<string, StringValues> options, int degree)
        {
            if (options != null)
            {
                AddOption(options, "parallelismDegree", degree.ToString());
            }
            return options;
        }

        public static IDictionary<string, StringValues> AddOption(IDictionary<string, StringValues> options, string name, string value)
        {
            if (options != null)
            {
                // TryAdd leaves an existing key untouched, so the first value added for a name
                // wins and later calls with the same name have no effect.
                options.TryAdd(name, new StringValues(value));
            }
            return options;
        }

        public static void ReportFailedProps(this Request request, params string[] propNames)
        {
            // Only EntityRequestResponse tracks per-property status; for other response types this
            // call does nothing.
            if (request.Response is EntityRequestResponse response)
            {
                response.ReportFailedProps(propNames);
            }
        }

        public static void ReportFailedProps(this Request request, Exception exception, params string[] propNames)
        {
            // Marks the properties as failed first, then adds one error message per property name
            // carrying the exception and its message text.
            request.ReportFailedProps(propNames);
            if (exception != null && propNames != null && propNames.Any())
            {
                foreach (string failedProp in propNames)
                {
                    request.Response.AddMessage(new ResponseMessage
                    {
                        Exception = exception,
                        Message = exception.Message,
                        Property = failedProp,
                        Severity = Schema.Contracts.severity.error
                    });
                }
            }
        }

        public static void ReportPartialProps(this Request request, params string[] propNames)
        {
            if (request.Response is EntityRequestResponse response)
            {
                response.ReportPartialProps(propNames);
            }
        }

        public static void ReportSuccededProps(this Request request, params string[] propNames)
        {
            if (request.Response is EntityRequestResponse response)
            {
                response.ReportSuccededProps(propNames);
            }
        }

        public static async Task<ResponseMessage> ReportMessageAsync(
            this Request request, bool persist, 
            string message, Schema.Contracts.severity severity, string property = null, Exception error = null)
        {
            if (request == null)
            {
                return null;
            }

            // When no text is given, the error's message is used; if both are missing, nothing is
            // recorded and null is returned.
            if (message == null)
            {
                message = error?.Message;
            }

            if (message == null)
            {
                return null;
            }

            Schema.Contracts.Models.Jobs.executionMessage persistedMessage = null;
            // Persistence happens only when requested and when the request has an ActionMessages
            // sink.
            if (persist && request.ActionMessages != null)
            {
                try
                {
                    // Any exception from persisting is swallowed, so the message is still added to
                    // the request, just with a null Id.
                    persistedMessage = await request.ActionMessages.ReportAsync(message, severity);
                }
                catch
                {
                }
            }
            // Id links the response message to its persisted execution message when persistence
            // succeeded.
            ResponseMessage result = new()
            {
                Id = persistedMessage?.id,
                Message = message,
                Property = property,
                Exception = error,
                Severity = severity
            };

            request.AddMessage(result);

            return result;
        }

        /// <summary>
        /// The entity type the request's last navigation starts from, e.g. servicePrincipal for
        /// .../servicePrincipals/{id}/va_permissionGrantsNavigation; the request's own entity type
        /// when the path has no navigation after an entity.
        /// </summary>
        public static IEdmEntityType GetMainEntityType(this Request request)
        {
            var segments = request.Path.GetSegments();
            // Finds the last navigation segment in the path; -1 when the path has none.
            var navigationIdx = Array.FindLastIndex(segments, item => item is Microsoft.OData.UriParser.NavigationPropertySegment);
            // An index of 0 has no preceding segment, and a preceding segment whose type is not an
            // IEdmEntityType also yields null; both cases fall back to the request's entity type.
            return (navigationIdx > 0 ? segments[navigationIdx - 1].EdmType as IEdmEntityType : null) ?? request.EntityType;
        }
    }
}
