using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Policy.Contracts.Attributes;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Model.Constants;

using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies
{
    /// <summary>
    /// Office 365 guest/member policy that redirects creation of @microsoft.graph.user if it's assigned @microsoft.graph.group with inviteGuest/inviteMember provider provisioning role to the inviteGuest/inviteMember action.
    /// </summary>
    public sealed class GuestUserPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        #region Private Fields

        private readonly IEdmEntityType userType;
        private readonly IRequestService requestService;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Office 365 guest/member policy that redirects creation of @microsoft.graph.user if it's assigned @microsoft.graph.group with inviteGuest/inviteMember provider provisioning role to the inviteGuest/inviteMember action, constructor.
        /// </summary>
        /// <param name="logger">ILog implementation.</param>
        /// <param name="schema">ISchema implementation.</param>
        /// <param name="requestService">RequestService implementation.</param>
        public GuestUserPolicy(ILog logger, ISchema schema, IRequestService requestService) : base(logger, PolicyType.Enforce, BuiltinPolicyId.GuestUser)
        {
            // Unlike the schema check, no parameter name is passed here.
            EnsureThat.EnsureArg.IsNotNull(requestService);
            EnsureThat.EnsureArg.IsNotNull(schema, nameof(schema));

            this.requestService = requestService;

            // The user entity type is resolved once at construction; a schema without
            // "microsoft.graph.user" leaves this field holding whatever the lookup returns.
            userType = schema.GetEntityType("microsoft.graph.user");
        }

        #endregion
    }
}
