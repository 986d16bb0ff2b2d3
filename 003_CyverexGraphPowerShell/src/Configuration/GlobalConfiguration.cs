using System;
using System.Linq;
using System.Reflection;
using System.Xml;

using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.Configuration
{
    /// <summary>
    /// Global configuration.
    /// </summary>
    internal static class GlobalConfiguration
    {
        private const string DefaultRequestedPropertiesSettingName = "DefaultRequestedProperties";
        private const string DefaultScopeSettingName = "DefaultScope";
        private const string ApplicationIdSettingName = "ApplicationId";
        private const string ResourceObjectTypeSettingName = "ResourceObjectType";
        private const string MsGraphSchemaExtensionFilterName = "MsGraphSchemaExtensionFilter";
        private const string MsGraphDeletedItemsEndpointName = "MsGraphDeletedItemsEndpoint";
        private const string MsGraphDefaultAppExtensionsPathName = "MsGraphDefaultAppExtensionsPath";
        private const string MsGraphAppExtensionsMultiValuedAttributesName = "MsGraphAppExtensionsMultiValuedAttributes";
        private const string SchemaCacheValidityThresholdName = "SchemaCacheValidityThreshold";
        private const string HttpClientTimeoutName = "HttpClientTimeout";
        private const string HttpClientRetryCountName = "HttpClientRetryCount";
        private const string SkipCertificateValidationName = "SkipCertificateValidation";

        private static readonly System.Configuration.Configuration _appConfig;

        static GlobalConfiguration()
        {
            // Reads the .config file next to this module's assembly, not the PowerShell host's own
            // config.
            _appConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(
                Assembly.GetExecutingAssembly().Location);
            // Read once at type load, so changing the setting needs a new process.
            SkipCertificateValidation = GetBoolValue(SkipCertificateValidationName, false);
        }

        public static string ApplicationId
        {
            get
            {
                // The indexer returns null for a missing key, so an absent setting throws
                // NullReferenceException here, as in the similar getters without "?.".
                return _appConfig.AppSettings.Settings[ApplicationIdSettingName].Value;
            }
        }

        public static string ResourceObjectType
        {
            get
            {
                return _appConfig.AppSettings.Settings[ResourceObjectTypeSettingName].Value;
            }
        }

        public static string MsGraphSchemaExtensionFilter
        {
            get
            {
                return _appConfig.AppSettings.Settings[MsGraphSchemaExtensionFilterName].Value;
            }
        }

        public static string MsGraphDeletedItemsEndpoint
        {
            get
            {
                return _appConfig.AppSettings.Settings[MsGraphDeletedItemsEndpointName].Value;
            }
        }

        /// <summary>
        /// Gets the default appId extensions path collection.
        /// </summary>
        public static string[] MsGraphDefaultAppExtensionsPathCollection
        {
            get
            {
                string value = _appConfig.AppSettings.Settings[MsGraphDefaultAppExtensionsPathName].Value;
                if (String.IsNullOrWhiteSpace(value))
                {
                    return Common.Utils.EmptyArray<string>.Instance;
                }

                return value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Gets a set of appId extension properties that should
        /// be treated as multi-valued properties.
        /// </summary>
        public static string[] MsGraphAppExtensionsMultiValuedAttributes
        {
            get
            {
                string value = _appConfig.AppSettings.Settings[MsGraphAppExtensionsMultiValuedAttributesName]?.Value;
                if (String.IsNullOrWhiteSpace(value))
                {
                    return Common.Utils.EmptyArray<string>.Instance;
                }

                return value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Gets the timespan value indicating for how long the schema will
        /// be cached on the client.
        /// </summary>
        public static TimeSpan SchemaCacheValidityThreshold
        {
            get
            {
                string value = _appConfig.AppSettings.Settings[SchemaCacheValidityThresholdName].Value;
                // The value must use XML duration syntax such as "PT1H", not "01:00:00".
                return XmlConvert.ToTimeSpan(value);
            }
        }

        public static TimeSpan HttpClientTimeout
        {
            get
            {
                // Missing, non-numeric, zero or negative settings all fall back to 100 seconds.
                int timeout = 100; // seconds
                var configValue = _appConfig.AppSettings.Settings[HttpClientTimeoutName]?.Value;
                if (configValue != null)
                {
                    if (int.TryParse(configValue, out int result) && result > 0)
                    {
                        timeout = result;
                    }
                }

                return TimeSpan.FromSeconds(timeout);
            }
        }

        public static int HttpClientRetryCount
        {
            get
            {
                // Missing or non-positive settings fall back to 3; zero retries cannot be
                // configured.
                int count = 3;
                var configValue = _appConfig.AppSettings.Settings[HttpClientRetryCountName]?.Value;
                if (configValue != null)
                {
                    if (int.TryParse(configValue, out int result) && result > 0)
                    {
                        count = result;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// gets a value indicating whether to skip server certificate
        /// validation.
        /// </summary>
        public static bool SkipCertificateValidation
        {
            get; private set;
        }

        /// <summary>
        /// Get timeout.
        /// </summary>
        /// <param name="timeoutSec">The timeout in seconds.</param>
        /// <returns>Timeout.</returns>
        public static TimeSpan GetTimeout(int? timeoutSec)
        {
            if (!timeoutSec.HasValue)
            {
                return HttpClientTimeout;
            }

            // An explicit value is used without range checks, so zero or negative seconds go
            // straight to the client.
            return TimeSpan.FromSeconds(timeoutSec.Value);
        }

        /// <summary>
        /// Create HTTP client builder.
        /// </summary>
        /// <param name="timeoutSec">The timeout in seconds.</param>
        /// <returns>HTTP client builder.</returns>
        public static IHttpClientBuilder CreateHttpClientBuilder(int? timeoutSec = null)
        {
            return HttpClientBuilderFactory.GetDefault(GetTimeout(timeoutSec), HttpClientRetryCount);
        }

        /// <summary>
        /// Gets AAD builtin scope.
        /// </summary>
        /// <returns>The builtin scope.</returns>
        public static string[] GetDefaultScope()
        {
            // ".default" asks for all statically granted permissions of the application.
            return new[] { ".default" };
        }

        /// <summary>
        /// Gets builtin scope for PowerShell client.
        /// </summary>
        /// <returns>Builtin scope.</returns>
        public static string[] GetBuiltinScope()
        {
            var scopeString = _appConfig.AppSettings.Settings[DefaultScopeSettingName].Value;
            return scopeString != null ? scopeString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : Common.Utils.EmptyArray<string>.Instance;
        }

        /// <summary>
        /// Gets default requested properties. null means return the entire collection.
        /// </summary>
        /// <returns>Properties.</returns>
        public static string[] GetDefaultRequestedProperties()
        {
            // The key lookup ignores case, but the indexer below is case-sensitive; a key
            // differing only in case passes here and then fails there.
            if (!_appConfig.AppSettings.Settings.AllKeys.Contains(DefaultRequestedPropertiesSettingName, StringComparer.OrdinalIgnoreCase))
            {
                return new string[0];
            }

            var propertiesString = _appConfig.AppSettings.Settings[DefaultRequestedPropertiesSettingName].Value;
            return propertiesString != null ? propertiesString.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries) : Common.Utils.EmptyArray<string>.Instance;
        }

        private static bool GetBoolValue(string name, bool defaultValue)
        {
            string valueString = _appConfig.AppSettings.Settings[name].Value;
            bool value = defaultValue;

            if (!String.IsNullOrWhiteSpace(valueString))
            {
                // TryParse sets value to false on failure, so the default is restored explicitly.
                if (!bool.TryParse(valueString, out value))
                {
                    value = defaultValue;
                }
            }

            return value;
        }
    }
}
