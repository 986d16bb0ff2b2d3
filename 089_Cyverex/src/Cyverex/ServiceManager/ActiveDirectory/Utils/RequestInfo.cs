/*
 * Summarises a System.DirectoryServices.Protocols request. Get inspects the runtime request type,
 * picks an operation kind, records the target DN as Path and, when asked, builds a readable
 * description. Search, add, delete, modify and modify-DN requests are recognised. Any other
 * request keeps the type none and a null path but still gets its CLR type name.
 */
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using Cyverex.ServiceManager.Schema;
using DirectoryControl = System.DirectoryServices.Protocols.DirectoryControl;
using DirectoryAttribute = System.DirectoryServices.Protocols.DirectoryAttribute;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.ActiveDirectory.Utils
{
    internal class RequestInfo
    {
        /// <summary>
        /// Operation kind chosen by Get; it stays none for request types Get does not recognise.
        /// </summary>
        internal requestType Type { get; set; }
        internal string ClrTypeName { get; set; }
        internal string Path { get; set; }
        internal string Description { get; set; }

        #region Interface methods

        internal static RequestInfo Get(DirectoryRequest request, bool buildDescription)
        {
            // A null request yields null rather than an empty info.
            if (request == null)
            {
                return null;
            }

            // ClrTypeName is the runtime type's short name, without its namespace.
            RequestInfo info = new RequestInfo
            {
                Type = requestType.none,
                ClrTypeName = request.GetType().Name,
            };

            if (request is SearchRequest searchRequest)
            {
                // A base-scope search reads a single entry, so it counts as get; one-level and
                // subtree searches count as search.
                info.Type = searchRequest.Scope == System.DirectoryServices.Protocols.SearchScope.Base ? requestType.@get : requestType.search;
                info.Path = searchRequest.DistinguishedName;

                // Descriptions are built only when requested, so callers that need just the type
                // and path skip all string work.
                if (buildDescription)
                {
                    string attrs = null;
                    // An empty attribute list leaves attrs null, which prints as nothing after
                    // "Attrs:".
                    if (searchRequest.Attributes?.Count != 0)
                    {
                        // OfType keeps only string entries, so any other object in the collection
                        // is left out.
                        attrs = string.Join(", ", searchRequest.Attributes.OfType<string>());
                    }
                    info.Description = $"Scope: {searchRequest.Scope} DN: {searchRequest.DistinguishedName} Filter: {searchRequest.Filter} Attrs: {attrs}";
                }
            }
            else if (request is AddRequest addRequest)
            {
                info.Type = requestType.create;
                info.Path = addRequest.DistinguishedName;
                if (buildDescription)
                {
                    string attrs = null;
                    if (addRequest.Attributes?.Count != 0)
                    {
                        // Only attribute names are joined; attribute values are not written into
                        // the description.
                        attrs = string.Join(", ", addRequest.Attributes.OfType<DirectoryAttribute>().Select(a => a.Name));
                    }
                    info.Description = "DN: " + addRequest.DistinguishedName + " Attr count: " + attrs;
                }
            }
            else if (request is DeleteRequest delRequest)
            {
                info.Type = requestType.delete;
                info.Path = delRequest.DistinguishedName;
                if (buildDescription)
                {
                    info.Description = "DN: " + delRequest.DistinguishedName;
                }
            }
            else if (request is ModifyRequest modRequest)
            {
                info.Type = requestType.modify;
                info.Path = modRequest.DistinguishedName;

                if (buildDescription)
                {
                    string attrs = null;
                    if (modRequest.Modifications?.Count != 0)
                    {
                        // Lists the modified attribute names only, not the modification operation
                        // or the values.
                        attrs = string.Join(", ", modRequest.Modifications.OfType<DirectoryAttributeModification>().Select(a => a.Name));
                    }
                    info.Description = "DN: " + modRequest.DistinguishedName + " Mods: " + attrs;
                }
            }
            else if (request is ModifyDNRequest modDnRequest)
            {
                // We do not have a clear method of type for this yet.
                info.Type = requestType.modify;
                info.Path = modDnRequest.DistinguishedName;
                if (buildDescription)
                {
                    // Shows both the new RDN and the new parent; a null new parent prints as empty
                    // text.
                    info.Description = $"DN: {modDnRequest.DistinguishedName} New Name: {modDnRequest.NewName} New Parent: {modDnRequest.NewParentDistinguishedName}";
                }
            }
            return info;
        }

        #endregion
    }
}
