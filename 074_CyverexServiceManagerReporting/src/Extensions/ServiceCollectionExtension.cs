/*
 * Registers the reporting module's services, job actions, report writers, schema builders,
 * contract upgrader and policies with the dependency-injection container through one chained
 * extension method. Several interfaces are mapped onto a single concrete singleton, so consumers
 * of any of those interfaces share one instance and its state. Job actions and report writers are
 * registered under string keys, so a consumer can choose an implementation by key.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Reporting.Csv;
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Backup.Policies;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Reporting.Extensions;

public static class ServiceCollectionExtension
{
	/// <summary>
	/// Returns the collection produced by the chained calls, so the caller can keep adding
	/// registrations after this one.
	/// </summary>
	public static IServiceCollection AddReportingServices(this IServiceCollection services)
	{
		// IFileStreamLocation and IReportStorageLocation are factories over the one
		// ReportStorageLocation singleton, and ISettingsService and IInitializationTask are
		// factories over the one SettingsService singleton, so each pair resolves to the same
		// object. IInitializationTask is registered as transient, yet its factory still returns
		// that singleton. ExportAction appears under three keys, and the writer keys are
		// reportFileFormat names, so a format's ToString text selects its writer.
		return services
			// services
			.AddSingleton<IReportWriterFactory, ReportWriterFactory>()
			.AddSingleton<ReportStorageLocation>()
			.AddSingleton<IFileStreamLocation>(_ => _.GetService<ReportStorageLocation>())
			.AddSingleton<IReportStorageLocation>(_ => _.GetService<ReportStorageLocation>())
			.AddSingleton<IHtmlTemplates, HtmlTemplates>()
			.AddSingleton<IReportingService, ReportingService>()
			.AddSingleton<SettingsService>()
			.AddSingleton<IReportAnnotationHelper, ReportAnnotationHelper>()
			.AddSingleton<ISettingsService>(_ => _.GetService<SettingsService>())
			.AddSingleton<IExportAlertingService, ExportAlertingService>()
			.AddTransient<IInitializationTask>(_ => _.GetService<SettingsService>())
			.AddSingleton<IExportService, ExportService>()
			// actions
			.AddTransient<IJobAction, ExportAction>("cyverex.graph.csvExportActionConfig")
			.AddTransient<IJobAction, ExportAction>("cyverex.graph.htmlExportActionConfig")
			.AddTransient<IJobAction, ExportAction>("cyverex.graph.jsonExportActionConfig")
			.AddTransient<IJobAction, RunQueryAction>("cyverex.graph.runQueryActionConfig")
			.AddTransient<IJobAction, SendMailAction>("cyverex.graph.sendMailActionConfig")
			.AddTransient<IJobAction, SendTeamsAction>("cyverex.graph.sendTeamsActionConfig")
			// report writers
			.AddTransient<IReportWriter, CsvReportWriter>(reportFileFormat.csv.ToString())
			.AddTransient<IReportWriter, HtmlReportWriter>(reportFileFormat.html.ToString())
			.AddTransient<IReportWriter, JsonReportWriter>(reportFileFormat.json.ToString())
			// report templates
			.AddTransient<IHtmlFormatter, HtmlFormatter>()
			// schema
			.AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
			.AddTransient<IStorageInitializer, StorageInitializer>()
			.AddTransient<ISchemaBuilder, ReportingSchemaBuilder>()
			.AddTransient<ILinkDefintionBuilder, ReportingLinkDefintionBuilder>()
			// upgrader
			.AddTransient<IContractUpgrader, ReportingJobsUpgrader>()
			// policy
			.AddPolicy<ReportActionsPolicy>()
			.AddPolicy<ReportJobPolicy>()
			.AddPolicy<ExportPolicy>()
			.AddPolicy<ReportSettingsPolicy>();
	}
}
