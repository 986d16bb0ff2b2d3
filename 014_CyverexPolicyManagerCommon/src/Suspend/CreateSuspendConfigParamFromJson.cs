/*
 * Recognizes suspend JSON text and turns it into the matching typed object by plain substring
 * searches, not by parsing.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public static class CreateSuspendConfigParamFromJson
    {
        /// <summary>
        /// The types are searched in this order, and the first one whose name appears anywhere in
        /// the text wins. A new marker type must be listed here, or CreateFromJson throws.
        /// </summary>
        static Type[] _supportedClasses = new Type[] {
            typeof(Common.Suspend.ChangeAttributesObjectJson),
            typeof(Common.Suspend.ObjectsWithExpressionJson),
            typeof(Common.Suspend.ObjectWithExpressionJson),
            typeof(Common.Suspend.ObjectsPerDomainJson)
            ,typeof(Common.Suspend.ScheduleDelayedOperationsCollectionJson)
        };

        /// <summary>
        /// Returns true only when both "jsontag" and "json_data" occur somewhere in the text, which
        /// JsonBaseMarker output always contains; null or blank text gives false.
        /// </summary>
        public static bool IsSuspendJsonType(string str)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                if (str.IndexOf("jsontag") != -1)
                {
                    if (str.IndexOf("json_data") != -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static object CreateFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("json");
            }
            foreach(Type objType in _supportedClasses)
            {
                if (json.IndexOf(objType.Name) != -1)
                {
                    // The search covers the whole text, so a type name inside a value can select
                    // that type if it comes earlier in the list than the real one.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject(json, objType);
                }
            }
            throw new System.Exception("Cyverex | CreateSuspendConfigParamFromJson | put type to _supportedClasses collection");
        }
        
    }
}
