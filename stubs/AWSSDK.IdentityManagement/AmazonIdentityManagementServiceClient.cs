// Stand-in for the AWSSDK.IdentityManagement package (not served here): the role and alias calls the cloud part makes.
// Calls go to the service URL of the config (this machine by default), see LocalQueryClient.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.IdentityManagement.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.StandIn;

namespace Amazon.IdentityManagement
{
    public class AmazonIdentityManagementServiceConfig
    {
        public string ServiceURL { get; set; }
    }

    public class AmazonIdentityManagementServiceException : AmazonServiceException
    {
        public AmazonIdentityManagementServiceException(string message, string errorCode, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    public class AmazonIdentityManagementServiceClient : IDisposable
    {
        const string Version = "2010-05-08";

        public AmazonIdentityManagementServiceClient(AWSCredentials credentials)
        {
            Credentials = credentials;
        }

        public AWSCredentials Credentials { get; }

        public AmazonIdentityManagementServiceConfig Config { get; } = new AmazonIdentityManagementServiceConfig();

        Task<T> SendAsync<T>(string action, object request, CancellationToken cancellationToken) where T : AmazonWebServiceResponse, new() =>
            LocalQueryClient.SendAsync<T>(LocalQueryClient.ServiceUrl(Config.ServiceURL), Version, action, request,
                (message, code, inner) => code == "NotFound"
                    ? new NoSuchEntityException(message, code, inner)
                    : new AmazonIdentityManagementServiceException(message, code, inner), cancellationToken);

        public Task<GetRoleResponse> GetRoleAsync(GetRoleRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<GetRoleResponse>("GetRole", request, cancellationToken);

        public Task<CreateRoleResponse> CreateRoleAsync(CreateRoleRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<CreateRoleResponse>("CreateRole", request, cancellationToken);

        public Task<PutRolePolicyResponse> PutRolePolicyAsync(PutRolePolicyRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<PutRolePolicyResponse>("PutRolePolicy", request, cancellationToken);

        public Task<ListAccountAliasesResponse> ListAccountAliasesAsync(ListAccountAliasesRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<ListAccountAliasesResponse>("ListAccountAliases", request, cancellationToken);

        public void Dispose()
        {
        }
    }
}

namespace Amazon.IdentityManagement.Model
{
    public class NoSuchEntityException : AmazonIdentityManagementServiceException
    {
        public NoSuchEntityException(string message, string errorCode, Exception innerException)
            : base(message, errorCode, innerException)
        {
        }
    }

    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Role
    {
        public string RoleName { get; set; }
        public string Arn { get; set; }
    }

    public class GetRoleRequest : AmazonWebServiceRequest
    {
        public string RoleName { get; set; }
    }

    public class GetRoleResponse : AmazonWebServiceResponse
    {
        public Role Role { get; set; }
    }

    public class CreateRoleRequest : AmazonWebServiceRequest
    {
        public string RoleName { get; set; }
        public int MaxSessionDuration { get; set; }
        public string AssumeRolePolicyDocument { get; set; }
        public List<Tag> Tags { get; set; }
    }

    public class CreateRoleResponse : AmazonWebServiceResponse
    {
        public Role Role { get; set; }
    }

    public class PutRolePolicyRequest : AmazonWebServiceRequest
    {
        public string PolicyDocument { get; set; }
        public string PolicyName { get; set; }
        public string RoleName { get; set; }
    }

    public class PutRolePolicyResponse : AmazonWebServiceResponse
    {
    }

    public class ListAccountAliasesRequest : AmazonWebServiceRequest
    {
        public int MaxItems { get; set; }
    }

    public class ListAccountAliasesResponse : AmazonWebServiceResponse
    {
        public List<string> AccountAliases { get; set; } = new List<string>();
    }
}
