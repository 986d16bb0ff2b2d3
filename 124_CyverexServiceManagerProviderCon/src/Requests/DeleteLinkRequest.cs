/*
 * Removes a link between two entities, taking the right-hand id from a second path or from the
 * link path itself.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class DeleteLinkRequest : LinkRequest
    {
        public DeleteLinkRequest(IRequestPath leftPath, IRequestPath rightPath)
            : base(leftPath, rightPath, rightPath.LastKey)
        { }
        public DeleteLinkRequest(IRequestPath leftPath): base(leftPath, null, GetRightId(leftPath))
        { }

        private static string GetRightId(IRequestPath leftPath)
        {
            // Only a path ending in a key segment, preceded by a navigation link segment and
            // another key segment, names the linked entity; otherwise RightId is null.
            if (leftPath.LastSegment is KeySegment && leftPath.GetReverseSegment(1) is NavigationPropertyLinkSegment && leftPath.GetReverseSegment(2) is KeySegment)
            {
                return leftPath.LastKey;
            }
            return null;
        }
    }
}
