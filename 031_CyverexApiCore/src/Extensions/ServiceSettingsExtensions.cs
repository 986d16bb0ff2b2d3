/*
 * Fluent helpers that append service settings tagged with the "notification" or "publicApi"
 * section.
 */
using Cyverex.Api.OData.Admin.Contracts.Model;
using System.Collections.Generic;

namespace Cyverex.Api.Core.Extensions
{
    public static class ServiceSettingsExtensions
    {
        const string NOTIFICATION_SECTION_NAME = "notification";
        const string PUBLIC_API_SECTION_NAME = "publicApi";

        public static List<serviceSetting> AddNotificationSetting(this List<serviceSetting> settings, string id, string value, bool isDefault)
        {
            return AddSetting(settings, id, value, NOTIFICATION_SECTION_NAME, isDefault);
        }

        public static List<serviceSetting> AddPublicApiSetting(this List<serviceSetting> settings, string id, string value, bool isDefault)
        {
            return AddSetting(settings, id, value, PUBLIC_API_SECTION_NAME, isDefault);
        }

        /// <summary>
        /// Appends without checking for an existing id, so repeated calls create duplicates.
        /// Returns the same list for chaining; a null list throws NullReferenceException.
        /// </summary>
        private static List<serviceSetting> AddSetting(this List<serviceSetting> settings, string id, string value, string sectionName, bool isDefault)
        {
            settings.Add(new serviceSetting
            {
                Id = id,
                Value = value,
                Section = sectionName,
                IsDefault = isDefault
            });

            return settings;
        }
    }
}
