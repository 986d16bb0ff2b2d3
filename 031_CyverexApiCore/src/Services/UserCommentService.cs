/*
 * Makes sure a list of extension values carries a user comment, changing the list in place. When
 * no entry has the id UserComment, compared case-insensitively, one is appended that holds the API
 * approval comment string. An existing entry is left as it is whatever its value, and a null list
 * is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Services
{
    internal sealed class UserCommentService : IUserCommentService
    {
        public UserCommentService()
        {
        }

        public void ProcessUserComment(AuthenticationInfo authInfo, List<ExtSetVal> extSetVals)
        {
            if (extSetVals == null)
                return;

            var comment = extSetVals.FirstOrDefault(d => string.Equals(d.Id, "UserComment", StringComparison.OrdinalIgnoreCase));
            if (comment == null)
            {
                extSetVals.Add(new ExtSetVal
                {
                    Id = "UserComment",
                    Val = Strings.ApiApprovalComment
                });
            }
        }
    }
}
