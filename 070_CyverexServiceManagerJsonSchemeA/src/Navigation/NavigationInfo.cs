/*
 * NavigationInfo holds a path with separate navigation and expand orderings; SingletonInfo pairs a
 * display name with a serviceNamespace, both settable only at initialization.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Navigation
{
    public record NavigationInfo(long NavigationOrder, long ExpandOrder, string Path);
    public class SingletonInfo
    {
        public string Displayname { get; init; }
        public serviceNamespace Namespace { get; init; }
    }
}
