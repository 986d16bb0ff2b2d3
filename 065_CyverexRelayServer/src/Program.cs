using AWS.Logger;
using AWS.Logger.AspNetCore;

namespace Cyverex.RelayServer;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        LogToCloudwatch(builder.Logging);
        var app = builder.Build();

        app.UseMiddleware<Authorizer>();
        app.UseMiddleware<RelayMiddleware>();
        app.Run();
    }

    private static void LogToCloudwatch(ILoggingBuilder builder)
    {
        // Log to Cloudwatch
        try
        {
            var region = Amazon.Util.EC2InstanceMetadata.Region ?? Amazon.RegionEndpoint.USEast1;
            var instanceId = Amazon.Util.EC2InstanceMetadata.InstanceId ?? "";
            builder.AddAWSProvider(new AWSLoggerConfig
            {
                Region = region.SystemName,
                LogGroup = $"Daltator.RelayServer." + instanceId,
                LibraryLogErrors = false
            });
        }
        catch (Exception e)
        {
            Console.WriteLine("Error initializing Cloudwatch logs: " + e.Message);
        }
    }
}
