/*
 * Hooks Hangfire job processing into the ASP.NET Core app. It resolves the database factory first,
 * sizes the worker pool from settings, starts a server with the dashboard, and gives the
 * expiration filter and log provider a log4net logger.
 */
using System;
using Cyverex.ServiceManager.Jobs.Contracts;
using Hangfire;
using Hangfire.States;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MoreLinq.Extensions;

namespace Cyverex.ServiceManager.Jobs
{
    public static class ApplicationBuilderExtension
    {
        public static IApplicationBuilder UseJobServices(this IApplicationBuilder builder)
        {
            var svc = builder.ApplicationServices;

            // HangfireDbFactory must be initialized first
            svc.GetService<HangfireDbFactory>();

            var options = svc.GetService<IOptions<JobManagerSettings>>();

            // Determine the number of workers and max workers to spawn
            var workersPerCore = options.Value.WorkersPerCore == 0 ? 8 : options.Value.WorkersPerCore;
            var maxWorkers = options.Value.MaxWorkers == 0 ? 16 : options.Value.MaxWorkers;
            // A setting of zero falls back to 8 per core and 16 max. For example, 4 cores × 8 =
            // 32, which is capped to 16 workers.
            var workerCount = Math.Min(Environment.ProcessorCount * workersPerCore, maxWorkers);

            // This server only takes jobs from these four named queues plus Hangfire's default
            // queue.
            var hangfireOptions = new BackgroundJobServerOptions { WorkerCount = workerCount, Queues = new[] { "queue1", "queue2", "queue3", "queue4", EnqueuedState.DefaultQueue } };

            builder.UseHangfireServer(hangfireOptions).UseHangfireDashboard();

            // These are static properties, so every user of the two classes shares the logger set
            // here.
            ExpirationFilter.InnerLogger = svc.GetService<log4net.ILog>();
            HangfireLogProvider.InnerLogger = svc.GetService<log4net.ILog>();

            return builder;
        }
    }
}
