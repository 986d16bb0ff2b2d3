// Stand-in for the AWS.Logger.AspNetCore package (not served by any registry here). CloudWatch Logs cannot be
// reached from this machine, so the provider writes each entry, tagged with its log group, to standard error.
using System;
using Microsoft.Extensions.Logging;

namespace AWS.Logger
{
    public class AWSLoggerConfig
    {
        public string? Region { get; set; }

        public string? LogGroup { get; set; }

        public bool LibraryLogErrors { get; set; } = true;
    }
}

namespace AWS.Logger.AspNetCore
{
    public static class AWSLoggerBuilderExtensions
    {
        public static ILoggingBuilder AddAWSProvider(this ILoggingBuilder builder, AWSLoggerConfig config)
        {
            builder.AddProvider(new AWSLoggerProvider(config));
            return builder;
        }
    }

    public sealed class AWSLoggerProvider : ILoggerProvider
    {
        private readonly AWSLoggerConfig config;

        public AWSLoggerProvider(AWSLoggerConfig config) => this.config = config;

        public ILogger CreateLogger(string categoryName) => new GroupLogger(config.LogGroup ?? "", categoryName);

        public void Dispose()
        {
        }

        private sealed class GroupLogger : ILogger
        {
            private readonly string group;
            private readonly string category;

            public GroupLogger(string group, string category)
            {
                this.group = group;
                this.category = category;
            }

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;
                Console.Error.WriteLine($"[{group}] {logLevel} {category}: {formatter(state, exception)}{(exception == null ? "" : Environment.NewLine + exception)}");
            }
        }
    }
}
