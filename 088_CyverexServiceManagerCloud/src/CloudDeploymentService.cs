/*
 * Connects recovery plans to cloud subscriptions. Recovery site settings and their subscription
 * are read through the request service and written into the running job as deployment action
 * parameters. New site settings are created and linked to a subscription, and storage clients are
 * built for AWS S3 or Azure storage. Provider-specific work (resource group names, default site
 * settings, internal DNS) goes to services that the cloud service locator picks by the
 * subscription's object type. Only the action-preparation method turns failures into a failed
 * result; the others let exceptions propagate.
 */
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Cloud.AWS;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud;

class CloudDeploymentService : ICloudDeploymentService
{
	readonly ILog _logger;
	readonly IPropertyValidator _propertyValidator;
	readonly IPasswordGenerator _passwordGenerator;
	readonly IRequestService _requestService;
	readonly ICacheService _cache;
	readonly ICloudServiceLocator _cloudServiceLocator;
	readonly IFactory<IStorageClient> _storageClientFactory;
	readonly IAwsResourcesClientFactory _awsResourceClientFactory;

	public CloudDeploymentService
	(
		IFactory<IStorageClient> storageClientFactory,
		IAwsResourcesClientFactory awsResourceClientFactory,
		IPropertyValidator propertyValidator,
		IPasswordGenerator passwordGenerator,
		IRequestService requestService,
		ICacheService cache,
		ICloudServiceLocator cloudServiceLocator,
		ILog logger
	)
	{
		_passwordGenerator = passwordGenerator;
		_propertyValidator = propertyValidator;
		_requestService = requestService;
		_logger = logger;
		_cache = cache;
		_cloudServiceLocator = cloudServiceLocator;
		_storageClientFactory = storageClientFactory;
		_awsResourceClientFactory = awsResourceClientFactory;
	}

	/// <summary>
	/// Reads the plan's site settings and then their subscription, checks the required values, and
	/// writes every deployment parameter to the job in one update. Any exception here, including
	/// the not-found errors thrown below, is reported to the job and returned as a failure result
	/// instead of being rethrown.
	/// </summary>
	public async Task<actionResult> UpdateRecoverySiteActionAsync(IJobActionContext context, standbyForestRecoveryJob plan)
	{
		try
		{
			var siteSettigns = await _requestService.TryGetAsync<recoverySiteSettings>(
				GraphPath.Build(plan.objectPath, nameof(standbyForestRecoveryJob.recoverySiteSettings)));

			if (siteSettigns == null)
			{
				throw new NotFoundException(Errors.Forest_SiteSettingsMissing);
			}

			// The subscription path is built from the settings object's path, so the settings must
			// be loaded first.
			var subscription = await _requestService.TryGetAsync<cloudSubscription>(
				GraphPath.Build(siteSettigns.objectPath, nameof(recoverySiteSettings.subscription)));

			if (subscription == null)
			{
				throw new NotFoundException(Errors.CloudSite_SubscriptionNotFound);
			}

			// The forest name falls back to the plan name. With no configured resource group and
			// forest "corp", the generator receives "RecoverySite-corp" and returns the provider's
			// form of that name.
			var forestName = plan.forestName ?? plan.name;
			var nameGenerator = _cloudServiceLocator.GetCloudResourceNameGenerator(subscription.objectType);
			string groupName = nameGenerator.GenerateResourceGroupName(siteSettigns.resourceGroup ?? "RecoverySite-" + forestName);
			// A configured admin password wins; otherwise a default one is generated for this
			// deployment.
			string password = siteSettigns.adminPassword ?? _passwordGenerator.GenerateDefault();

			// Region, VM size and vnet addresses are checked with error severity before anything
			// is written to the job.
			await _propertyValidator.CheckStringValueModeAwareAsync(siteSettigns, nameof(siteSettigns.region), context, severity.error);
			await _propertyValidator.CheckStringValueModeAwareAsync(siteSettigns, nameof(siteSettigns.vmSize), context, severity.error);
			await _propertyValidator.CheckStringValueModeAwareAsync(siteSettigns, nameof(siteSettigns.vnetAddresses), context, severity.error);

			var actionParameters = new ruleParameters();

			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.subscription, subscription.ToSoftLink());
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.region, siteSettigns.region);
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.resourceGroup, groupName);
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.vmSize, siteSettigns.vmSize);
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.vnetAddresses, siteSettigns.vnetAddresses);
			// The admin user name defaults to "Guardian" when the settings leave it empty.
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminUserName, siteSettigns.adminUserName ?? "Guardian");
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.adminPassword, password);
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.siteAccessType, siteSettigns.siteAccessType);
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.recoveryPlan, plan?.ToSoftLink());
			// Deployment on verification is always switched on for actions prepared here.
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.deployOnVerification, true);
			actionParameters.SetFullActionValue<azureDeploymentActionConfig>(a => a.failedSiteAction, plan.failedSiteAction);

			// All values are collected first, so the job receives the parameter set in a single
			// call.
			await context.JobContext.UpdateActionParametersAsync(actionParameters);
		}
		catch (Exception ex)
		{
			// The message goes to the job's rule and the full exception goes to the log, tagged
			// with the job name.
			await context.ReportModeMessageAsync(severity.error, context.JobContext.Rule, ex.Message);
			_logger.Error("Forest Asure site deployment preparation failed. Plan: " + context.JobContext.Name, ex);
			return context.AllocateResult<commonActionResult>(executionResult.failure,
				errors: new executionError[] { ex.ToExecutionError() });
		}

		return context.AllocateResult<commonActionResult>(executionResult.success);
	}

	/// <summary>
	/// Builds provider-default site settings for the subscription, stores them under the job
	/// settings path, and links their subscription reference back to the subscription. Linking
	/// needs the created object's path, so it must follow creation. Throws when the subscription
	/// cannot be found.
	/// </summary>
	public async Task<GraphObject> CreateRecoverySiteSettings(softLink subscriptionLink, string resourceGroupNameSuffix, string jobId)
	{
		var subscription = await _requestService.TryGetAsync<cloudSubscription>(subscriptionLink?.objectPath);

		if (subscription == null)
		{
			// The error names the link's object path, or its id when there is no path.
			throw new NotFoundException(Errors.RecoverySite_CloudServiceNotFound, subscriptionLink?.objectPath ?? subscriptionLink?.id);
		}

		var siteSettings = await _cloudServiceLocator
			.GetCloudDeploymentService(subscription.objectType)
			.CreateRecoverySiteSettings(jobId, resourceGroupNameSuffix);

		var createdSiteSettings = await _requestService.CreateAsync(
			GraphPath.JobSettings, siteSettings);

		await _requestService.LinkAsync(
			GraphPath.Build(createdSiteSettings.GetObjectPath(), nameof(recoverySiteSettings.subscription)),
			subscription.GetObjectPath());

		return createdSiteSettings;
	}

	/// <summary>
	/// S3 storage is recognised by its object type string. Cloud storage picks the REST client when
	/// useWebApi is set and SAS otherwise, and all other storage falls back to SAS.
	/// </summary>
	public storageClientType GetStorageClientType(networkStorage storage)
	{
		if (storage.objectType == "cyverex.graph.awsS3Storage")
		{
			return storageClientType.AwsS3;
		}

		if (storage.cloudStorage)
		{
			return storage.useWebApi ? storageClientType.AzureRest : storageClientType.AzureSas;
		}

		return storageClientType.AzureSas;
	}

	/// <summary>
	/// Uses the storage's own credential unless credentials are passed in; with neither, account
	/// and password are null. S3 storage gets a regional AWS connection built from its subscription
	/// id and region, and the credential name and password serve as access key and secret. The
	/// factory instance is chosen by the client type's enum name.
	/// </summary>
	public async Task<IStorageClient> GetStorageClientAsync(networkStorage storage, passwordCredential credentials = null)
	{
		if (credentials == null)
		{
			credentials = storage.credential;
		}

		var account = credentials?.name;
		var password = credentials?.password;

		if (storage.objectType == "cyverex.graph.awsS3Storage")
		{
			var s3storage = storage.ToDerivedType<awsS3Storage>();
			var client = await _awsResourceClientFactory.CreateSubscriptionClientAsync(s3storage.subscriptionId);
			var connection = new AwsRegionalConnection(client, s3storage.region);

			return _storageClientFactory.CreateInstance(
				storageClientType.AwsS3.ToString(),
				new AwsShareParameters { Connection = connection, AccessKey = account, Secret = password });
		}


		// Every storage that is not S3 gets the AzureRest client here, regardless of its cloud or
		// web API flags.
		return _storageClientFactory.CreateInstance(
				storageClientType.AzureRest.ToString(), account, password
			);
	}

	/// <summary>
	/// Returns a single forwarder: the internal DNS address reported by the provider's deployment
	/// service.
	/// </summary>
	public IEnumerable<string> GetDefaultForwarders(string objectType)
	{
		var service = _cloudServiceLocator.GetCloudDeploymentService(objectType);
		string forwarder = service.GetInternalDNS();
		return new string[] { forwarder };
	}
}
