/*
 * Changes an existing link. The right id is the right path's last key, and construction fails if
 * it is null.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

using EnsureThat;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class ModifyLinkRequest : LinkRequest
    {
        public ModifyLinkRequest(IRequestPath leftPath, IRequestPath rightPath) : base(leftPath, rightPath, rightPath.LastKey)
        {
            EnsureArg.IsTrue(leftPath.TargetType == TargetType.Link);
            EnsureArg.IsNotNull(RightId);
        }
    }
}
