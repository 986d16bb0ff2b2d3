/*
 * Registers the cloud site part of the OData entity data model: subscription, recovery site
 * settings, S3 storage and recovery site entities, plus the actions clients can invoke on them.
 * RegisterTypes does all the work through the IModelBuilder it is given. Each AddEntity call maps
 * an entity type to a resource path and returns a configuration on which actions and their
 * parameters are declared. The shared recovery site actions are bound to the abstract cloud
 * recovery site type rather than to its Azure and AWS entities. OnPostBuild makes no further
 * changes to the built EdmModel.
 */
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// Schema builder for the cloud site schema types
    /// </summary>
    public sealed class CloudSiteSchemaBuilder : ISchemaBuilder
    {
        /// <summary>
        /// Holds no state, so instances are interchangeable; all registration happens in
        /// RegisterTypes.
        /// </summary>
        public CloudSiteSchemaBuilder()
        {
        }

        /// <summary>
        /// Registers the types required for the cloud site subsystem
        /// </summary>
        /// <param name="modelBuilder">The model builder</param>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // cloud subscription
            modelBuilder.AddEntity<cloudSubscription>(ResourceUriStrings.AzureSubscription).Abstract();

            // azure subscription
            modelBuilder.AddEntity<azureSubscription>(ResourceUriStrings.AzureSubscription);

            // aws subscription
            modelBuilder.AddEntity<awsSubscription>(ResourceUriStrings.AwsSubscription);

            // recovery site settings
            modelBuilder.AddEntity<recoverySiteSettings>(ResourceUriStrings.RecoverySiteSettings).Abstract();

            // azure recovery site settings
            modelBuilder.AddEntity<azureRecoverySiteSettings>(ResourceUriStrings.AzureRecoverySiteSettings);

            // aws recovery site settings
            modelBuilder.AddEntity<awsRecoverySiteSettings>(ResourceUriStrings.AwsRecoverySiteSettings);

            // aws s3 storage
            modelBuilder.AddEntity<awsS3Storage>("AwsS3StorageManagement/S3Storages");

            //
            // forest recovery
            //

            var frecJob = modelBuilder.AddEntity<forestRecoveryJob>(ResourceUriStrings.ForestRecoveryJob);

            // deploy an azure protected site
            //
            var deployAzureSiteAction = frecJob.Action("deployAzureSite");
            // The action is bound to a single forest recovery job entity, and the subscription is
            // passed as a softLink rather than as an inline subscription object.
            deployAzureSiteAction.Parameter<softLink>("subscription").Required();
            deployAzureSiteAction.Parameter<string>("region").Required();
            deployAzureSiteAction.Parameter<string>("resourceGroup").Required();
            deployAzureSiteAction.Parameter<string>("vmSize").Required();
            deployAzureSiteAction.Parameter<string>("vnetAddresses").Required();
            deployAzureSiteAction.Parameter<string>("adminUserName").Required();
            deployAzureSiteAction.Parameter<string>("adminPassword").Required();
            deployAzureSiteAction.Parameter<recoverySiteAccess>("siteAccessType").Required();
            // This is the only optional parameter, so callers may omit the failure behaviour but
            // must supply every other value.
            deployAzureSiteAction.Parameter<failedSiteAction>("actionOnFailure").Optional();
            // The response is a jobRecord entity drawn from the executionHistory entity set.
            deployAzureSiteAction.ReturnsFromEntitySet<jobRecord>("executionHistory");

            // deploy an aws protected site
            //
            var deployAwsSiteAction = frecJob.Action("deployAwsSite");
            // Uses the same parameter names, types and required flags as deployAzureSite, so the
            // two calls differ for clients only in the action name.
            deployAwsSiteAction.Parameter<softLink>("subscription").Required();
            deployAwsSiteAction.Parameter<string>("region").Required();
            deployAwsSiteAction.Parameter<string>("resourceGroup").Required();
            deployAwsSiteAction.Parameter<string>("vmSize").Required();
            deployAwsSiteAction.Parameter<string>("vnetAddresses").Required();
            deployAwsSiteAction.Parameter<string>("adminUserName").Required();
            deployAwsSiteAction.Parameter<string>("adminPassword").Required();
            deployAwsSiteAction.Parameter<recoverySiteAccess>("siteAccessType").Required();
            deployAwsSiteAction.Parameter<failedSiteAction>("actionOnFailure").Optional();
            deployAwsSiteAction.ReturnsFromEntitySet<jobRecord>("executionHistory");

            // redeploy an existing azure protected site
            //
            var redeployAzureSiteAction = frecJob.Action("redeployAzureSite");
            // Takes no parameters, working only from the job it is bound to, and returns a
            // jobRecord from executionHistory.
            redeployAzureSiteAction.ReturnsFromEntitySet<jobRecord>("executionHistory");

            //
            // cloud recovery site - common to azure and aws
            //

            // cloud recovery site
            var cloudRecoverySite = modelBuilder.AddEntity<cloudRecoverySite>(ResourceUriStrings.CloudRecoverySite).Abstract();

            // azure recovery site
            modelBuilder.AddEntity<azureRecoverySite>(ResourceUriStrings.AzureRecoverySite);

            // aws recovery site
            modelBuilder.AddEntity<awsRecoverySite>(ResourceUriStrings.AwsRecoverySite);

            // queue deployment job
            var deployAction = cloudRecoverySite.Action("deploy");
            // Takes no parameters and, like the job-level deploy actions, returns a jobRecord from
            // executionHistory.
            deployAction.ReturnsFromEntitySet<jobRecord>("executionHistory");

            // queue delete job
            var deleteAction = cloudRecoverySite.Action("delete");
            // No return type is declared for delete, shutdown or start, so these actions return
            // nothing in the model.
            deleteAction.Parameter<bool>("deleteResources").Optional();

            // queue shutdown job
            var shutdownAction = cloudRecoverySite.Action("shutdown");
            shutdownAction.Parameter<bool>("wait").Optional();

            // start site
            cloudRecoverySite.Action("start");

            // create site storage - support creating additional file share storage
            var siteStorageAction = cloudRecoverySite.Action("createSiteStorage");
            // The storage name is the only required input for adding a site storage.
            siteStorageAction.Parameter<string>("name").Required();
            // The created storage is returned as a fileStorage entity from the storages set.
            siteStorageAction.ReturnsFromEntitySet<fileStorage>("storages");

            //
            // cloud subscription (azure)
            //

            var azureSubscription = modelBuilder.AddEntity<azureSubscription>(ResourceUriStrings.AzureSubscription);

            // get cloud subscriptions from azure AD
            var azureGetTenantsAction = azureSubscription.Collection.Action("getSubscriptions");
            // Bound to the azureSubscription collection rather than to one entity, so it is
            // invoked on the entity set; only refreshToken must be supplied.
            azureGetTenantsAction.Parameter<string>("refreshToken").Required();
            azureGetTenantsAction.Parameter<string>("tenant").Optional();
            azureGetTenantsAction.Parameter<string>("username").Optional();
            // Returns a collection of cloudSubscriptionDesc values rather than entities from a
            // set.
            azureGetTenantsAction.ReturnsCollection<cloudSubscriptionDesc>();

            var azureGrantAction = azureSubscription.Collection.Action("grant");
            // Neither Required nor Optional is called on these parameters, so they keep the
            // builder's default nullability.
            azureGrantAction.Parameter<string>("accountName");
            azureGrantAction.Parameter<string>("appUrl");
            // Returns a single webLink value.
            azureGrantAction.Returns<webLink>();

            //
            // cloud subscription (aws)
            //

            var awsSubscription = modelBuilder.AddEntity<awsSubscription>(ResourceUriStrings.AwsSubscription);

            // get aws account
            var awsGetAccountAction = awsSubscription.Collection.Action("getAccount");
            // Both access key and secret must be supplied; the call is collection-bound like the
            // Azure actions.
            awsGetAccountAction.Parameter<string>("accessKey").Required();
            awsGetAccountAction.Parameter<string>("secret").Required();
            // Returns one cloudSubscriptionDesc rather than a collection.
            awsGetAccountAction.Returns<cloudSubscriptionDesc>();
        }

        /// <inheritdoc />
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
