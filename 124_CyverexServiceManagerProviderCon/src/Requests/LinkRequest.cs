/*
 * Describes a link from a left entity through a navigation property, always as a partial update.
 * It reads the property and the left entity type from the path's last link segment and stores the
 * right path and id as given.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

using EnsureThat;

using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class LinkRequest : ModifyRequest
    {
        public LinkRequest(IRequestPath leftPath, IRequestPath righPath, string rightId = null) : base(leftPath, true)
        {
            EnsureArg.IsTrue(leftPath.TargetType == TargetType.Link);
            var link = leftPath.LastOfType<NavigationPropertyLinkSegment>();
            LeftEntityType = link.NavigationProperty.DeclaringType as IEdmEntityType;
            Property = link.NavigationProperty;
            // When the path ends in a key, a link and a key, the final key is the right entity, so
            // the left id comes from the earlier key segment; a non-string key value there gives a
            // null LeftId.
            if (leftPath.LastSegment is KeySegment && leftPath.GetReverseSegment(1) is NavigationPropertyLinkSegment && leftPath.GetReverseSegment(2) is KeySegment)
            {
                KeySegment keySegment = leftPath.GetReverseSegment(2) as KeySegment;
                LeftId = (keySegment?.Keys.FirstOrDefault(item => item.Key != null).Value) as string;
            }
            else
            {
                LeftId = leftPath.LastKey;
            }
            LinkPath = righPath;
            RightId = rightId;
        }
        public string LeftId { get; }
        public IEdmEntityType LeftEntityType { get; }
        public string PropertyName => Property?.Name;
        public IEdmNavigationProperty Property { get; }
        public IRequestPath LinkPath { get; }
        public string RightId { get; }
    }
}
