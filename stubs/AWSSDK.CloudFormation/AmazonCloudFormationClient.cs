// Stand-in for the AWSSDK.CloudFormation package (not served here): the client, requests, answers and constants the
// service calls. Calls go to the service URL of the config (this machine by default), see LocalQueryClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudFormation.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.StandIn;

namespace Amazon.CloudFormation
{
    public class AmazonCloudFormationConfig
    {
        public string ServiceURL { get; set; }

        public RegionEndpoint RegionEndpoint { get; set; }
    }

    public class AmazonCloudFormationException : AmazonServiceException
    {
        public AmazonCloudFormationException(string message, string errorCode, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    public class StackStatus : ConstantClass
    {
        public static readonly StackStatus CREATE_COMPLETE = new StackStatus("CREATE_COMPLETE");
        public static readonly StackStatus CREATE_FAILED = new StackStatus("CREATE_FAILED");
        public static readonly StackStatus DELETE_COMPLETE = new StackStatus("DELETE_COMPLETE");
        public static readonly StackStatus DELETE_FAILED = new StackStatus("DELETE_FAILED");
        public static readonly StackStatus ROLLBACK_COMPLETE = new StackStatus("ROLLBACK_COMPLETE");
        public static readonly StackStatus ROLLBACK_FAILED = new StackStatus("ROLLBACK_FAILED");
        public static readonly StackStatus UPDATE_COMPLETE = new StackStatus("UPDATE_COMPLETE");
        public static readonly StackStatus UPDATE_FAILED = new StackStatus("UPDATE_FAILED");
        public static readonly StackStatus UPDATE_ROLLBACK_COMPLETE = new StackStatus("UPDATE_ROLLBACK_COMPLETE");
        public static readonly StackStatus UPDATE_ROLLBACK_FAILED = new StackStatus("UPDATE_ROLLBACK_FAILED");

        public StackStatus(string value) : base(value) { }

        public static implicit operator StackStatus(string value) => FindValue<StackStatus>(value);
    }

    public class ResourceStatus : ConstantClass
    {
        public static readonly ResourceStatus CREATE_COMPLETE = new ResourceStatus("CREATE_COMPLETE");
        public static readonly ResourceStatus CREATE_FAILED = new ResourceStatus("CREATE_FAILED");
        public static readonly ResourceStatus DELETE_FAILED = new ResourceStatus("DELETE_FAILED");
        public static readonly ResourceStatus IMPORT_FAILED = new ResourceStatus("IMPORT_FAILED");
        public static readonly ResourceStatus IMPORT_ROLLBACK_FAILED = new ResourceStatus("IMPORT_ROLLBACK_FAILED");
        public static readonly ResourceStatus ROLLBACK_FAILED = new ResourceStatus("ROLLBACK_FAILED");
        public static readonly ResourceStatus UPDATE_COMPLETE = new ResourceStatus("UPDATE_COMPLETE");
        public static readonly ResourceStatus UPDATE_FAILED = new ResourceStatus("UPDATE_FAILED");
        public static readonly ResourceStatus UPDATE_ROLLBACK_FAILED = new ResourceStatus("UPDATE_ROLLBACK_FAILED");

        public ResourceStatus(string value) : base(value) { }

        public static implicit operator ResourceStatus(string value) => FindValue<ResourceStatus>(value);
    }

    public class Capability : ConstantClass
    {
        public static readonly Capability CAPABILITY_IAM = new Capability("CAPABILITY_IAM");

        public Capability(string value) : base(value) { }
    }

    public class ResourceSignalStatus : ConstantClass
    {
        public static readonly ResourceSignalStatus SUCCESS = new ResourceSignalStatus("SUCCESS");
        public static readonly ResourceSignalStatus FAILURE = new ResourceSignalStatus("FAILURE");

        public ResourceSignalStatus(string value) : base(value) { }
    }

    public interface ICloudFormationPaginatorFactory
    {
        IDescribeStacksPaginator DescribeStacks(DescribeStacksRequest request);

        IDescribeStackEventsPaginator DescribeStackEvents(DescribeStackEventsRequest request);
    }

    public interface IDescribeStacksPaginator
    {
        IPaginatedEnumerable<Stack> Stacks { get; }
    }

    public interface IDescribeStackEventsPaginator
    {
        IPaginatedEnumerable<StackEvent> StackEvents { get; }
    }

    public class AmazonCloudFormationClient : IDisposable, ICloudFormationPaginatorFactory
    {
        const string Version = "2010-05-15";
        readonly AmazonCloudFormationConfig _config;

        public AmazonCloudFormationClient(AWSCredentials credentials, RegionEndpoint region)
            : this(credentials, new AmazonCloudFormationConfig { RegionEndpoint = region })
        {
        }

        public AmazonCloudFormationClient(AWSCredentials credentials, AmazonCloudFormationConfig config)
        {
            Credentials = credentials;
            _config = config;
        }

        public AWSCredentials Credentials { get; }

        public AmazonCloudFormationConfig Config => _config;

        public ICloudFormationPaginatorFactory Paginators => this;

        Task<T> SendAsync<T>(string action, object request, CancellationToken cancellationToken) where T : AmazonWebServiceResponse, new() =>
            LocalQueryClient.SendAsync<T>(LocalQueryClient.ServiceUrl(_config.ServiceURL), Version, action, request,
                (message, code, inner) => new AmazonCloudFormationException(message, code, inner), cancellationToken);

        public Task<DescribeStacksResponse> DescribeStacksAsync(DescribeStacksRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<DescribeStacksResponse>("DescribeStacks", request, cancellationToken);

        public Task<DescribeStackEventsResponse> DescribeStackEventsAsync(DescribeStackEventsRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<DescribeStackEventsResponse>("DescribeStackEvents", request, cancellationToken);

        public Task<DescribeStackResourcesResponse> DescribeStackResourcesAsync(DescribeStackResourcesRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<DescribeStackResourcesResponse>("DescribeStackResources", request, cancellationToken);

        public Task<CreateStackResponse> CreateStackAsync(CreateStackRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<CreateStackResponse>("CreateStack", request, cancellationToken);

        public Task<UpdateStackResponse> UpdateStackAsync(UpdateStackRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<UpdateStackResponse>("UpdateStack", request, cancellationToken);

        public Task<DeleteStackResponse> DeleteStackAsync(DeleteStackRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<DeleteStackResponse>("DeleteStack", request, cancellationToken);

        public Task<SignalResourceResponse> SignalResourceAsync(SignalResourceRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<SignalResourceResponse>("SignalResource", request, cancellationToken);

        IDescribeStacksPaginator ICloudFormationPaginatorFactory.DescribeStacks(DescribeStacksRequest request) =>
            new Paginator<Stack>(new LocalPaginatedEnumerable<Stack>(async t => (await DescribeStacksAsync(request, t)).Stacks));

        IDescribeStackEventsPaginator ICloudFormationPaginatorFactory.DescribeStackEvents(DescribeStackEventsRequest request) =>
            new Paginator<StackEvent>(new LocalPaginatedEnumerable<StackEvent>(async t => (await DescribeStackEventsAsync(request, t)).StackEvents));

        sealed class Paginator<T> : IDescribeStacksPaginator, IDescribeStackEventsPaginator
        {
            readonly IPaginatedEnumerable<T> _items;

            public Paginator(IPaginatedEnumerable<T> items) => _items = items;

            public IPaginatedEnumerable<Stack> Stacks => (IPaginatedEnumerable<Stack>)_items;

            public IPaginatedEnumerable<StackEvent> StackEvents => (IPaginatedEnumerable<StackEvent>)_items;
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.CloudFormation.Model
{
    public class Parameter
    {
        public string ParameterKey { get; set; }
        public string ParameterValue { get; set; }
    }

    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Output
    {
        public string OutputKey { get; set; }
        public string OutputValue { get; set; }
    }

    public class Stack
    {
        public string StackName { get; set; }
        public StackStatus StackStatus { get; set; }
        public List<Output> Outputs { get; set; } = new List<Output>();
    }

    public class StackEvent
    {
        public string ClientRequestToken { get; set; }
        public ResourceStatus ResourceStatus { get; set; }
        public string ResourceStatusReason { get; set; }
    }

    public class StackResource
    {
        public string LogicalResourceId { get; set; }
        public string PhysicalResourceId { get; set; }
        public ResourceStatus ResourceStatus { get; set; }
    }

    public class DescribeStacksRequest : AmazonWebServiceRequest
    {
        public string StackName { get; set; }
    }

    public class DescribeStacksResponse : AmazonWebServiceResponse
    {
        public List<Stack> Stacks { get; set; } = new List<Stack>();
    }

    public class DescribeStackEventsRequest : AmazonWebServiceRequest
    {
        public string StackName { get; set; }
    }

    public class DescribeStackEventsResponse : AmazonWebServiceResponse
    {
        public List<StackEvent> StackEvents { get; set; } = new List<StackEvent>();
    }

    public class DescribeStackResourcesRequest : AmazonWebServiceRequest
    {
        public string StackName { get; set; }
        public string LogicalResourceId { get; set; }
    }

    public class DescribeStackResourcesResponse : AmazonWebServiceResponse
    {
        public List<StackResource> StackResources { get; set; } = new List<StackResource>();
    }

    public class CreateStackRequest : AmazonWebServiceRequest
    {
        public string StackName { get; set; }
        public List<Parameter> Parameters { get; set; }
        public string TemplateBody { get; set; }
        public List<string> Capabilities { get; set; }
        public string ClientRequestToken { get; set; }
        public List<Tag> Tags { get; set; }
    }

    public class CreateStackResponse : AmazonWebServiceResponse
    {
        public string StackId { get; set; }
    }

    public class UpdateStackRequest : AmazonWebServiceRequest
    {
        public string StackName { get; set; }
        public List<Parameter> Parameters { get; set; }
        public string TemplateBody { get; set; }
        public List<string> Capabilities { get; set; }
        public string ClientRequestToken { get; set; }
    }

    public class UpdateStackResponse : AmazonWebServiceResponse
    {
        public string StackId { get; set; }
    }

    public class DeleteStackRequest : AmazonWebServiceRequest
    {
        public string StackName { get; set; }
    }

    public class DeleteStackResponse : AmazonWebServiceResponse
    {
    }

    public class SignalResourceRequest : AmazonWebServiceRequest
    {
        public string StackName { get; set; }
        public string LogicalResourceId { get; set; }
        public ResourceSignalStatus Status { get; set; }
        public string UniqueId { get; set; }
    }

    public class SignalResourceResponse : AmazonWebServiceResponse
    {
    }
}
