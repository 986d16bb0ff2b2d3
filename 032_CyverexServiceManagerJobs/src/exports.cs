#nullable disable
using Cyverex.ServiceManager.Common.Contracts;

[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IActionArguments), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IActionRunner), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IActionsWorkflow), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IBackgroundJobs), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IJobArguments), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IJobDataService), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IJobExecStatsService), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IJobMonitoring), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IJobNotificationService), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IJobSettingsService), true)]
[assembly: DomainExports(typeof(Cyverex.ServiceManager.Jobs.Contracts.IRecurringJobs), true)]
#nullable restore
