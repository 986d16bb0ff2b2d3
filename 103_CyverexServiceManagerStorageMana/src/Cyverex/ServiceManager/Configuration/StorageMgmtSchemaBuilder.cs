/*
 * Declares the storage-management part of the service's data model: a fileStorage entity with a
 * contained backupSets collection, the actions callers may invoke on one storage or on the whole
 * storage collection, and a replicate action on backupSet. RegisterTypes does all the work through
 * the supplied IModelBuilder. It names each action and parameter with strings that callers must
 * match exactly, and marks each parameter as required or optional. OnPostBuild adds nothing once
 * the EDM model is built.
 */
namespace Cyverex.ServiceManager.Configuration
{
    using System;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
    using Microsoft.OData.Edm;

    /// <summary>
    /// Defines the <see cref="StorageMgmtSchemaBuilder" />.
    /// </summary>
    public sealed class StorageMgmtSchemaBuilder : ISchemaBuilder
    {
        /// <summary>
        /// The RegisterTypes.
        /// </summary>
        /// <param name="modelBuilder">The modelBuilder<see cref="IModelBuilder"/>.</param>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            var storage = modelBuilder.AddEntity<fileStorage>();
            // The same string backupSets is passed to ReturnsFromEntitySet for registerBackup
            // below, so renaming one means renaming the other.
            _ = storage.ContainsMany(_ => _.backupSets);
            // Both flags of delete are optional, so a caller may send neither.
            var deleteAction = storage.Action("delete");
            deleteAction
                .Parameter<bool>("removePlanEntries")
                .Optional();
            deleteAction
                .Parameter<bool>("deleteBackups")
                .Optional();

            // acquireStorage and getStorageCrendentials below take the same three parameters,
            // spelled identically. They differ only in their result: a storageLocation here,
            // storageCredentials there.
            var acquireAction = storage.Action("acquireStorage");
            acquireAction
                .Parameter<string>("inititatorId")
                .Required();
            acquireAction
                .Parameter<string>("inititatorType")
                .Required();
            acquireAction
                .Parameter<bool>("readOnly")
                .Optional();
            _ = acquireAction
                .Returns<storageLocation>();

            var credentialsAction = storage.Action("getStorageCrendentials");
            credentialsAction
                .Parameter<string>("inititatorId")
                .Required();
            credentialsAction
                .Parameter<string>("inititatorType")
                .Required();
            credentialsAction
                .Parameter<bool>("readOnly")
                .Optional();
            _ = credentialsAction
                .Returns<storageCredentials>();

            // releaseStorage takes only locationId and declares no return value.
            storage.Action("releaseStorage")
                .Parameter<string>("locationId")
                .Required();

            // The add actions and discoverBackups are declared on storage.Collection rather than
            // on a single storage, so they are invoked without first picking an existing storage.
            var addNetworkAction = storage.Collection.Action("addNetworkStorage");
            addNetworkAction
                .Parameter<string>("location")
                .Required();
            addNetworkAction
                .Parameter<string>("account")
                .Required();
            addNetworkAction
                .Parameter<string>("password")
                .Required();
            // attach is the only parameter with a default, and that default is given as
            // bool.FalseString, the text "False", rather than as a bool.
            addNetworkAction
                .Parameter<bool>("attach")
                .Optional().HasDefaultValue(bool.FalseString);

            // For Azure only the subscription link and shareName are required; resourceGroup,
            // storageAccount and region may be left out.
            var addAzureAction = storage.Collection.Action("addAzureNetworkStorage");
            addAzureAction
                .Parameter<softLink>("subscription")
                .Required();
            addAzureAction
                .Parameter<string>("resourceGroup")
                .Optional();
            addAzureAction
                .Parameter<string>("storageAccount")
                .Optional();
            addAzureAction
                .Parameter<string>("region")
                .Optional();
            addAzureAction
                .Parameter<string>("shareName")
                .Required();

            // Unlike the Azure action, the S3 action requires storageAccount and has no
            // resourceGroup parameter.
            var addAwsAction = storage.Collection.Action("addAwsS3NetworkStorage");
            addAwsAction
                .Parameter<softLink>("subscription")
                .Required();
            addAwsAction
                .Parameter<string>("storageAccount")
                .Required();
            addAwsAction
                .Parameter<string>("region")
                .Optional();
            addAwsAction
                .Parameter<string>("shareName")
                .Required();

            // metadata is a structured backupSetMetadata value and is required along with hostId,
            // while passphrase may be omitted.
            var registerAction = storage.Action("registerBackup");
            _ = registerAction
                .Parameter<backupSetMetadata>("metadata")
                .Required();
            registerAction
                .Parameter<string>("hostId")
                .Required();
            registerAction
                .Parameter<string>("passphrase")
                .Optional();
            _ = registerAction
                .ReturnsFromEntitySet<backupSet>("backupSets");

            _ = storage.Collection.Action("discoverBackups");

            var backupSet = modelBuilder.AddEntity<backupSet>();
            // targetStorage is marked neither Required nor Optional, so it keeps whatever default
            // the builder applies.
            _ = backupSet.Action("replicate")
                .Parameter<softLink>("targetStorage");
        }

        /// <summary>
        /// The OnPostBuild.
        /// </summary>
        /// <param name="model">The model<see cref="EdmModel"/>.</param>
        /// <param name="annotationCollector">The annotationCollector<see cref="IAnnotationCollector"/>.</param>
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
