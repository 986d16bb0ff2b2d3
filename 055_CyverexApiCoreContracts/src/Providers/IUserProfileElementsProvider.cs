using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// Elements kept in a user's profile, by class and name.
    /// </summary>
    public interface IUserProfileElementsProvider
    {
        IEnumerable<string> ListElements(AuthenticationInfo authInfo, string elementClass);
        userProfileElement GetElement(AuthenticationInfo authInfo, string elementClass, string name);
        userProfileElement SaveElement(AuthenticationInfo authInfo, string elementClass, string name, string value);
        bool DeleteElement(AuthenticationInfo authInfo, string elementClass, string name);
    }
}
