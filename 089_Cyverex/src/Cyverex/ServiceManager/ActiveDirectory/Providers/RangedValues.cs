/*
 * Reads LDAP attributes whose returned names carry a ";range=" option and folds their values into
 * a GraphObject. ReadValuesAsync parses the option with GetRange and converts the chunk through
 * the property converter. For regular ranges it appends the chunk to values already stored and
 * asks the server for the next chunk through GetNextRangeAsync, which re-enters ReadValuesAsync
 * until a chunk with a "*" upper bound arrives. The 0-0 and 1-1 ranges are delta removals and
 * additions, stored under separate property names, with link values handled apart from plain
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Ldap;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using GraphConstants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers
{
    internal sealed class RangedValues : IRangedValues
    {
        /// <summary>
        /// Separator between the attribute name and its range; IsRanged and GetRange both test for
        /// it, and GetRange also uses it to build the name for the next request.
        /// </summary>
        private const string rangeOption = ";range=";
        private readonly IPropertyConverter propertyConverter;
        private readonly AdSchema adSchema;

        public RangedValues(IPropertyConverter propertyConverter, AdSchema adSchema)
        {
            this.adSchema = adSchema;
            this.propertyConverter = propertyConverter;
        } // RangedValues

        /// <summary>
        /// Splits "member;range=0-1499" into Name "member", Low 0, High 1499, Kind Regular and Next
        /// "member;range=1500-2999", asking for the next 1500 values. For "member;range=1500-*"
        /// High stays null, so Next is null and the chain ends. "0-0" gives DeltaRemoval and "1-1"
        /// gives DeltaAddition; a range part without a dash leaves Kind as constructed.
        /// </summary>
        private AttributeRange GetRange(string attributeName)
        {
            var range = new AttributeRange();
            var parts = attributeName.Split(rangeOption);
            range.Name = parts.First();
            if (parts.Length < 1)
                return range;
            var rangeParts = parts.Last().Split('-');
            if (rangeParts.Length > 1)
            {
                if (int.TryParse(rangeParts.First(), out var low))
                    range.Low = low;
                if (rangeParts.Last() != "*" && int.TryParse(rangeParts.Last(), out var high))
                    range.High = high;
                if (range.Low == 0 && range.High == 0)
                    range.Kind = RangeKind.DeltaRemoval;
                else if (range.Low == 1 && range.High == 1)
                    range.Kind = RangeKind.DeltaAddition;
                else
                {
                    range.Kind = RangeKind.Regular;
                    if (range.High != null)
                        range.Next = $"{range.Name}{rangeOption}{range.High + 1}-{range.High + 1500}";
                }
            }

            return range;
        } // GetRange

        public bool IsRanged(string attributeName)
        {
            return attributeName != null && attributeName.Contains(rangeOption);
        } // IsRanged

        public async Task<bool> ReadValuesAsync(
            AdDomain domain,
            GraphObject result,
            SearchResultEntry adObject,
            string attribute,
            bool showDeleted,
            bool showRecycled)
        {
            // When the name yields no range kind, this returns false and leaves result untouched.
            var range = GetRange(attribute);
            if (range == null || range.Kind == RangeKind.None)
                return false;
            // The stored property takes the schema's LdapDisplayName when the escaped base name is
            // found, so every chunk lands under the same key whatever its range suffix.
            var attrName = range.Name.EscapeLdapName();
            var schemaEntry = adSchema.GetAttribute(attrName);
            if (schemaEntry != null)
                attrName = schemaEntry.LdapDisplayName;

            // Raw values are read under the full ranged name, because that is the key the server
            // returned them under.
            var value = propertyConverter.ConvertAdProperty(schemaEntry, adObject.Attributes[attribute]);

            if (range.Kind == RangeKind.Regular)
            {
                // Earlier chunks are kept: a stored array of 1500 values plus a new chunk of 1500
                // gives a 3000-element array, typed after the first new value.
                if (result.Get(attrName) is Array array && value is Array v)
                {
                    var newArray = Array.CreateInstance(v.GetValue(0).GetType(), v.Length + array.Length);
                    Array.Copy(array, 0, newArray, 0, array.Length);
                    Array.Copy(v, 0, newArray, array.Length, v.Length);
                    result.Set(attrName, newArray, false);
                }
                else
                {
                    result.Set(attrName, value, false);
                }

                // The next chunk is read by recursion through GetNextRangeAsync, so after this
                // await, result holds every chunk read so far.
                if (range.Next != null)
                {
                    var dn = adObject.DistinguishedName.ParseExtendedDN();
                    await GetNextRangeAsync(domain, result, dn, range.Next, showDeleted, showRecycled);
                }
            }
            else
            {
                if (IsLinkValue(value, schemaEntry))
                {
                    SetDeltaLinkValue(value, result, range, attrName);
                }
                else
                {
                    SetDeltaCollectionValue(value, result, range, attrName);
                }
            }

            return true;
        } // ReadValuesAsync

        /// <summary>
        /// A value counts as a link only when it was converted to one or more GraphObjects and the
        /// schema attribute has a Link; without a schema entry it is never a link.
        /// </summary>
        internal bool IsLinkValue(object value, AdSchemaAttribute attribute)
        {
            if (value is GraphObject || value is IEnumerable<GraphObject>)
            {
                return attribute?.Link != null;
            }

            return false;
        } // IsLinkValue

        internal void SetDeltaLinkValue(object value, GraphObject result, AttributeRange range, string propName
            )
        {
            static void MarkRemoved(GraphObject entity)
            {
                entity.Set("@removed", new GraphObject(), false);
            } // MarkRemoved

            propName = GraphConstants.PropName.MakeDeltaLink(propName);
            var links = result.GetAsGraphCollection(propName);
            var resultLinks = (links != null) ? new List<GraphObject>(links) : null;

            if (value is GraphObject entity1)
            {
                if (range.Kind == RangeKind.DeltaRemoval)
                    MarkRemoved(entity1);
                resultLinks?.Add(entity1);
            }
            else if (value is IEnumerable<GraphObject> entities)
            {
                if (range.Kind == RangeKind.DeltaRemoval)
                    foreach (var entity in entities)
                        MarkRemoved(entity);
                resultLinks?.AddRange(entities);
            }

            result.Set(propName, resultLinks ?? value, true);
        } // SetDeltaLinkValue

        /// <summary>
        /// Additions and removals go to separate collection properties, and a later chunk of the
        /// same kind is appended to the array already stored there.
        /// </summary>
        internal void SetDeltaCollectionValue(object value, GraphObject result, AttributeRange range,
            string propName
        )
        {
            propName = (range.Kind == RangeKind.DeltaAddition
                ? GraphConstants.PropName.MakeCollectionAdded(propName)
                : GraphConstants.PropName.MakeCollectionRemoved(propName));

            if (result.Get(propName) is Array array && value is Array v)
            {
                var newArray = Array.CreateInstance(v.GetValue(0).GetType(), v.Length + array.Length);
                Array.Copy(array, 0, newArray, 0, array.Length);
                Array.Copy(v, 0, newArray, array.Length, v.Length);
                result.Set(propName, newArray, false);
            }
            else
            {
                result.Set(propName, value, false);
            }
        } // SetDeltaCollectionValue

        /// <summary>
        /// Runs a base-scope search on the single object, requesting only the next range name.
        /// Show-deleted and show-recycled controls are added on request so that ranges of deleted
        /// objects can still be read.
        /// </summary>
        private async Task GetNextRangeAsync(AdDomain domain, GraphObject result, string dn, string nextRange,
            bool showDeleted, bool showRecycled)
        {
            var searchRequest = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, new[] {nextRange});
            if (showDeleted)
                searchRequest.Controls.Add(new ShowDeletedControl());

            if (showRecycled)
                searchRequest.Controls.Add(new ShowRecycledControl());

            var response = await domain.Connection.ExecuteAsync<SearchResponse>(searchRequest);

            // The returned attribute name is parsed again rather than assumed, because it carries
            // the range the server actually sent. Only the first ranged attribute of the first
            // entry is followed.
            if (response.Entries != null && response.Entries.Count > 0)
            {
                foreach (string attrName in response.Entries[0].Attributes.AttributeNames)
                {
                    if (IsRanged(attrName))
                    {
                        await ReadValuesAsync(domain, result, response.Entries[0], attrName, showDeleted,
                            showRecycled);
                        break;
                    }
                }
            }
        } // GetNextRange
    }
}
