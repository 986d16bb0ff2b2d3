using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// Handles the comment a user gives with a web action's values.
    /// </summary>
    public interface IUserCommentService
    {
        void ProcessUserComment(AuthenticationInfo authInfo, List<ExtSetVal> extSetVals);
    }
}
