/*
 * Turns a JSON array from a query response into lists of OData result objects. ToQueryResults and
 * ToCyverexAdminItems take the same steps for two result types: each JSON object element becomes
 * the item's DynamicProperties, ResolveObjectId picks the item's Id from those properties, and the
 * "id" entry is then removed from them. A null array gives an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Newtonsoft.Json.Linq;

namespace Cyverex.Api.Core.Executors
{
    internal static class Utils
    {
        internal static List<queryResult> ToQueryResults(JArray jarr)
        {
            var results = new List<queryResult>();
            if (jarr == null)
            {
                return results;
            }

            // OfType skips elements that are not JSON objects, such as plain strings or nested
            // arrays, so the result can be shorter than the input array.
            foreach (var item in jarr.OfType<JObject>())
            {
                var result = new queryResult
                {
                    DynamicProperties = item.ToDictionary()
                };

                result.Id = ResolveObjectId(result.DynamicProperties);
                // The "id" entry is removed only after the Id is resolved, so it can still serve
                // as a fallback. For example, {"id":"42","distinguishedName":"CN=x"} gets Id
                // "CN=x", and the "42" value is then dropped entirely.
                result.DynamicProperties.Remove("id");
                results.Add(result);
            }
            return results;
        }
        
         /// <summary>
         /// Uses the same steps as ToQueryResults but builds resultItem objects instead of
         /// queryResult objects.
         /// </summary>
         internal static List<resultItem> ToCyverexAdminItems(JArray jarr)
        {
            var results = new List<resultItem>();
            if (jarr == null)
            {
                return results;
            }
            foreach (var item in jarr.OfType<JObject>())
            {
                var result = new resultItem
                {
                    DynamicProperties = item.ToDictionary()
                };

                result.Id = ResolveObjectId(result.DynamicProperties);
                result.DynamicProperties.Remove("id");
                results.Add(result);
            }
            return results;
        }
         
        /// <summary>
        /// Identifiers are tried in a fixed order: ObjectGUID, ObjectSID, UserPrinciplaName,
        /// distinguishedName, id, then cyverexObjId. The first non-null one wins.
        /// </summary>
        internal static string ResolveObjectId(IDictionary<string, object> dynamicProperties)
        {
            if (dynamicProperties == null)
            {
                // A null dictionary gets a fresh random GUID, so repeated calls for the same input
                // yield different Ids.
                return (System.Guid.NewGuid().ToString());
            }

            if (dynamicProperties.TryGetValue("ObjectGUID", out var id) && id != null)
            {
                return id.ToString();
            }

            if (dynamicProperties.TryGetValue("ObjectSID", out id) && id != null)
            {
                return id.ToString();
            }

            if (dynamicProperties.TryGetValue("UserPrinciplaName", out id) && id != null)
            {
                return id.ToString();
            }
            
            if (dynamicProperties.TryGetValue("distinguishedName", out id) && id != null)
            {
                return id.ToString();
            }
            
            if (dynamicProperties.TryGetValue("id", out id) && id != null)
            {
                return id.ToString();
            }
            
            if (dynamicProperties.TryGetValue("cyverexObjId", out id) && id != null)
            {
                return id.ToString();
            }
            
            // This point is reached when every listed key is missing or holds null; as with a null
            // dictionary, the Id is random and unstable across calls.
            return System.Guid.NewGuid().ToString();
        }

       
    }
}
