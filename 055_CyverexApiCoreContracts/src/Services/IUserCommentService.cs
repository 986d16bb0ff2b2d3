using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    public interface IUserCommentService
    {
        void ProcessUserComment(AuthenticationInfo authInfo, List<ExtSetVal> extSetVals);
    }
}
