/*
 * Answers questions about an object type's link properties by name: the linked type, whether a
 * link is multi-valued or valid, and its reverse link. It also gives full LinkPropInfo, including
 * a lookup through a base type, resolves names, and lists forward links and back links.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface ILinkLookupService
    {
        string GetLinkType(string objectType, string linkProperty);

        bool IsMultiValuedLink(string objectType, string linkProperty);

        bool IsValidLink(string objectType, string linkProperty);

        string GetReverseLink(string objectType, string linkProperty);

        LinkPropInfo GetLinkInfo(string objectType, string linkProperty);

        LinkPropInfo GetDerivedLinkInfo(string baseObjectType, string linkProperty);

        IEnumerable<LinkPropInfo> ResolveNames(string objectType, IEnumerable<string> names);

        IEnumerable<LinkPropInfo> GetForwardLinks(string objectType);

        IEnumerable<LinkPropInfo> GetBackLinks(string objectType);
    }
}
