/*
 * Lists, reads, saves and deletes the current user's profile elements through the communication
 * manager. Every operation first resolves a user id from the authentication info: the admin
 * principal's Id, or the object SID when that id is blank. If neither is available, it throws
 * InvalidOperationException. Reads are mapped from the policy-manager element type into the API's
 * userProfileElement. A save re-reads the element so the result carries the stored timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class UserProfileElementsProvider : IUserProfileElementsProvider
    {
        readonly ICommunicationManager communicationManager;

        public UserProfileElementsProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        public IEnumerable<string> ListElements(AuthenticationInfo authInfo, string elementClass)
        {
            // A null result from the store becomes an empty sequence rather than null.
            var profileElements = communicationManager.GetUserProfileElements(ResolveUserId(authInfo), elementClass);

            // ElementClass name is already known by the caller — return just the names.
            return profileElements?.Select(e => e.name) ?? Array.Empty<string>();
        }

        public userProfileElement GetElement(AuthenticationInfo authInfo, string elementClass, string name)
        {
            var element = communicationManager.GetUserProfileElement(ResolveUserId(authInfo), elementClass, name);
            // A missing element is reported as null and is not an error.
            if (element is null) return null;
            return new userProfileElement
            {
                ElementClass = element.elementClass,
                Name = element.name,
                Value = element.value,
                CreatedAt = element.CreatedTimestamp,
                UpdatedAt = element.LastUpdateTimestamp
            };
        }

        /// <summary>
        /// The returned value comes from a fresh read, so it can be null if the element cannot be
        /// found right after saving.
        /// </summary>
        public userProfileElement SaveElement(AuthenticationInfo authInfo, string elementClass, string name, string value)
        {
            var element = new PolicyManager.Common.WebUserProfileElement
            {
                userId = ResolveUserId(authInfo),
                elementClass = elementClass,
                name = name,
                value = value
            };

            communicationManager.SaveUserProfileElement(element);

            return GetElement(authInfo, elementClass, name);
        }

        /// <summary>
        /// Returns the store's result unchanged, so its meaning for a missing element depends on
        /// the communication manager.
        /// </summary>
        public bool DeleteElement(AuthenticationInfo authInfo, string elementClass, string name)
        {
            return communicationManager.DeleteUserProfileElement(
                ResolveUserId(authInfo),
                elementClass,
                name);
        }

        /// <summary>
        /// Resolution order is principal Id, then ObjectSid. A whitespace-only value counts as
        /// missing at each step.
        /// </summary>
        private static string ResolveUserId(AuthenticationInfo authInfo)
        {
            if (authInfo is null) throw new InvalidOperationException(Strings.UserIdResolutionError);

            var principal = authInfo.ToAdminPrincipal();
            var userId = principal?.Id();

            if (string.IsNullOrWhiteSpace(userId))
            {
                userId = authInfo.ObjectSid;
            }

            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new InvalidOperationException(Strings.UserIdResolutionError);
            }

            return userId;
        }
    }
}
