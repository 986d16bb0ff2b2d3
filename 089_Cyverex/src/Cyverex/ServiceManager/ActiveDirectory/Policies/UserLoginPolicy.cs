/*
 * Handles the loginUser action on Active Directory user objects by checking a password through a
 * directory bind. The pre-execute hook validates the action and password, then resolves the user's
 * partition and reads the user's name, SID and group attributes. It builds a logon name, connects
 * with that name and the password, and returns a userLoginResponse as the action's result. A blank
 * password raises BadRequestException, and a missing partition or missing names raise
 * NotFoundException.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    /// <summary>
    /// Allows user to validate password
    /// </summary>
    internal sealed class UserLoginPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType userType;
        private readonly IRequestService requestService;
        private readonly IConnectionService connectionService;
        private readonly IAdDomainManager domainManager;

        public UserLoginPolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService,
            IConnectionService connectionService,
            IAdDomainManager domainManager)
            : base(logger, PolicyType.PostProcessing, BuiltinPolicyId.UserLogin)
        {
            this.userType = schema.GetEntityType("microsoft.ad.user");
            this.requestService = requestService;
            this.connectionService = connectionService;
            this.domainManager = domainManager;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // Any other action, or a target that is not a user type, is left untouched for other
            // handlers.
            if (!request.IsMatch("loginUser", userType))
                return;

            var pwd = request.GetParameter<string?>("password", null);

            // A missing, empty or blank password is rejected before the bind: the connection
            // would carry no credential at all (see AdUtils.GetCredential).
            if (string.IsNullOrWhiteSpace(pwd))
            {
                logger.Warn("AD loging pwd is empty");
                throw new BadRequestException();
            }

            // The action's path ends in the action segment. Dropping it yields the user object's
            // path, which also supplies the partition id.
            var userPath = request.Path.RemoveLastSegment();
            var partition = await domainManager.TryGetPartitionAsync(userPath.GetPartitionId());

            if (partition is null)
            {
                throw new NotFoundException();
            }

            // objectSid and tokenGroups are fetched only to fill the response. The two name
            // attributes decide the logon name.
            var user = await requestService.GetAsync(userPath.ToString(true), new[] { "userPrincipalName", "sAMAccountName", "objectSid" , "tokenGroups" }, null);

            var userPrincipalName = user.Get<string>("userPrincipalName", null);
            var samAccountName = user.Get<string>("sAMAccountName", null);
            var domainName = partition.NetbiosName ?? partition.Name;

            // The UPN wins when present; otherwise the down-level form is built. For example,
            // NetbiosName CORP and sAMAccountName svc01 give CORP\svc01, and the partition Name
            // replaces NetbiosName when that is null. With neither name the user counts as not
            // found.
            string userName;
            if (userPrincipalName.IsEmpty())
            {
                if (samAccountName.IsEmpty())
                    throw new NotFoundException();

                userName = domainName + @"\" + samAccountName;
            }
            else
            {
                userName = userPrincipalName;
            }
            
            logger.Info("AD login attempt. User: " + userName);


            // The bind against the partition's DNS root is the password check itself. The response
            // is built only after ConnectAsync returns.
            var connection = await connectionService.ConnectAsync(partition.DnsRoot, userName, pwd);

            logger.Info($"AD user logged on to {connection?.HostName}");
            
            // userName carries the sAMAccountName, not the composed logon name, and may be null
            // when only a UPN exists.
            var userLoginResponse = new userLoginResponse
            {
                userName = samAccountName,
                domainName = domainName,
                userPrincipalName = userPrincipalName,
                userSid = user.GetObjectSid()?.ToString(),
                groupSids = user.GetTokenGroups().Select(a => a.ToString()).ToArray()
            };

            // Setting the result and the handler id records this policy as the one that served the
            // action.
            request.SetResult(userLoginResponse);
            request.SetHandlerId(Id);
            return;
        }
    }
}
