// Stand-in for the AWSSDK.CloudWatch package (not served here): the metric calls the S3 share client makes.
// Calls go to the service URL of the config (this machine by default), see LocalQueryClient.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.StandIn;

namespace Amazon.CloudWatch
{
    public class AmazonCloudWatchConfig
    {
        public string ServiceURL { get; set; }

        public RegionEndpoint RegionEndpoint { get; set; }
    }

    public class AmazonCloudWatchException : AmazonServiceException
    {
        public AmazonCloudWatchException(string message, string errorCode, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    public class AmazonCloudWatchClient : IDisposable
    {
        const string Version = "2010-08-01";

        public AmazonCloudWatchClient(AWSCredentials credentials, RegionEndpoint region)
        {
            Credentials = credentials;
            Config = new AmazonCloudWatchConfig { RegionEndpoint = region };
        }

        public AWSCredentials Credentials { get; }

        public AmazonCloudWatchConfig Config { get; }

        Task<T> SendAsync<T>(string action, object request, CancellationToken cancellationToken) where T : AmazonWebServiceResponse, new() =>
            LocalQueryClient.SendAsync<T>(LocalQueryClient.ServiceUrl(Config.ServiceURL), Version, action, request,
                (message, code, inner) => new AmazonCloudWatchException(message, code, inner), cancellationToken);

        public Task<ListMetricsResponse> ListMetricsAsync(ListMetricsRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<ListMetricsResponse>("ListMetrics", request, cancellationToken);

        public Task<GetMetricStatisticsResponse> GetMetricStatisticsAsync(GetMetricStatisticsRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<GetMetricStatisticsResponse>("GetMetricStatistics", request, cancellationToken);

        public void Dispose()
        {
        }
    }
}

namespace Amazon.CloudWatch.Model
{
    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class DimensionFilter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Metric
    {
        public string Namespace { get; set; }
        public string MetricName { get; set; }
        public List<Dimension> Dimensions { get; set; } = new List<Dimension>();
    }

    public class Datapoint
    {
        public DateTime Timestamp { get; set; }
        public double? Average { get; set; }
    }

    public class ListMetricsRequest : AmazonWebServiceRequest
    {
        public string Namespace { get; set; }
        public string MetricName { get; set; }
        public List<DimensionFilter> Dimensions { get; set; }
    }

    public class ListMetricsResponse : AmazonWebServiceResponse
    {
        public List<Metric> Metrics { get; set; } = new List<Metric>();
    }

    public class GetMetricStatisticsRequest : AmazonWebServiceRequest
    {
        public string Namespace { get; set; }
        public string MetricName { get; set; }
        public List<Dimension> Dimensions { get; set; }
        public List<string> Statistics { get; set; }
        public DateTime EndTimeUtc { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public int Period { get; set; }
    }

    public class GetMetricStatisticsResponse : AmazonWebServiceResponse
    {
        public List<Datapoint> Datapoints { get; set; } = new List<Datapoint>();
    }
}
