/*
 * Builds the storage part of the OData (EDM) model in two phases, and the class keeps no state
 * between them. RegisterTypes works through an IModelBuilder. It declares an "externalLinks"
 * singleton, the storageSettings entity with its bound database actions, and a runMaintenance
 * action on maintenanceJob. OnPostBuild then edits the finished EdmModel directly. It looks up the
 * serviceRoot and entity types there and adds hand-built elements: a compactStorage action, an
 * unbound getDate function and two updateWithPreCondition overloads.
 */
using System;
using System.IO;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Storage
{
    /// <summary>
    /// Converts a Graph model into a OData model.
    /// </summary>
    public sealed class SchemaBuilder : ISchemaBuilder
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SchemaBuilder"/> class.
        /// </summary>
        public SchemaBuilder()
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Registers the types from the Graph to EDM model.
        /// </summary>
        /// <param name="modelBuilder">The model being built.</param>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // The singleton is exposed under the name "externalLinks" with the externalLinksRoot
            // type; the second argument is passed as null.
            modelBuilder.AddSingleton<externalLinksRoot>("externalLinks", null);
            var entityType = modelBuilder.AddEntity<storageSettings>(null);
            // Every action below hangs off this storageSettings entity type, so each one is bound
            // to it rather than declared at model level.
            var action = entityType.Action("configureDatabase");
            action.Parameter<string>("server").Required();
            action.Parameter<string>("database").Required().HasDefaultValue("Cyverex.SvcMgr");
            // Path.Combine only joins the folder and file name with a separator; the %programdata%
            // token stays literal text in the default and is not expanded here.
            action.Parameter<string>("databasePath").Optional().HasDefaultValue(Path.Combine(@"%programdata%\Cyverex Software\Guardian\database", "Cyverex.SvcMgr.mdf"));
            action.Parameter<bool>("sqlAuthentication").Optional();
            action.Parameter<string>("user").Optional();
            action.Parameter<string>("password").Optional();
            action.Parameter<string>("additionalParameters").Optional();
            // Boolean defaults are handed to HasDefaultValue as text ("true", "false"), the same
            // way the string and int defaults are given.
            action.Parameter<bool>("restart").Optional().HasDefaultValue("true");
            action.Parameter<bool>("copyData").Optional().HasDefaultValue("true");
            action.Parameter<bool>("overrideOwner").Optional().HasDefaultValue("false");
            action.Parameter<bool>("createMissingDatabase").Optional().HasDefaultValue("false");
            // validateDatabase repeats configureDatabase's parameter list and defaults one for
            // one, so a change to one list is not carried over to the other.
            var action1 = entityType.Action("validateDatabase");
            action1.Parameter<string>("server").Required();
            action1.Parameter<string>("database").Required().HasDefaultValue("Cyverex.SvcMgr");
            action1.Parameter<string>("databasePath").Optional().HasDefaultValue(Path.Combine(@"%programdata%\Cyverex Software\Guardian\database", "Cyverex.SvcMgr.mdf"));
            action1.Parameter<bool>("sqlAuthentication").Optional();
            action1.Parameter<string>("user").Optional();
            action1.Parameter<string>("password").Optional();
            action1.Parameter<string>("additionalParameters").Optional();
            action1.Parameter<bool>("restart").Optional().HasDefaultValue("true");
            action1.Parameter<bool>("copyData").Optional().HasDefaultValue("true");
            action1.Parameter<bool>("overrideOwner").Optional().HasDefaultValue("false");
            action1.Parameter<bool>("createMissingDatabase").Optional().HasDefaultValue("false");
            // configureCredentials takes only the three credential parameters, all optional and
            // with no defaults.
            var action2 = entityType.Action("configureCredentials");
            action2.Parameter<bool>("sqlAuthentication").Optional();
            action2.Parameter<string>("user").Optional();
            action2.Parameter<string>("password").Optional();
            // changePassword and the two grant actions each take a single required string and
            // nothing else.
            var action3 = entityType.Action("changePassword");
            action3.Parameter<string>("newPassword").Required();
            var action4 = entityType.Action("grantOwner");
            action4.Parameter<string>("login").Required();
            var action5 = entityType.Action("grantSysAdmin");
            action5.Parameter<string>("login").Required();
            // runDiagnostics requires a command; timeout defaults to "0", and the three flags
            // default to "false".
            var action6 = entityType.Action("runDiagnostics");
            action6.Parameter<string>("command").Required();
            action6.Parameter<int>("timeout").Optional().HasDefaultValue("0");
            action6.Parameter<bool>("collectOutput").Optional().HasDefaultValue("false");
            action6.Parameter<bool>("wait").Optional().HasDefaultValue("false");
            action6.Parameter<bool>("master").Optional().HasDefaultValue("false");
            // The maintenanceJob entity type returned by AddEntity is not kept; only its
            // runMaintenance action is used, and both int parameters are optional with no default.
            var actiononmaintenanceJob = modelBuilder.AddEntity<maintenanceJob>(null).Action("runMaintenance");
            actiononmaintenanceJob.Parameter<int>("restartDelay").Optional();
            actiononmaintenanceJob.Parameter<int>("maxMaintenanceDuration").Optional();
        }

        /// <summary>
        /// Called after the model has been built.
        /// </summary>
        /// <param name="model">The metadata.</param>
        /// <param name="annotationCollector">The collector of any added annotations.</param>
        public void OnPostBuild(Microsoft.OData.Edm.EdmModel model, IAnnotationCollector annotationCollector)
        {
            // Unlike RegisterTypes, these elements are built with the EDM library's own classes
            // and added straight to the model after it has been built.
            var serviceRootType = model.GetEntityType<serviceRoot>();
            // Bound EDM actions take the binding parameter as their first parameter, so
            // "bindingParameter" is added before anything else. A null return type means
            // compactStorage returns nothing.
            var computeFunctionOnEntityType0 = new Microsoft.OData.Edm.EdmAction("cyverex.graph", "compactStorage", null, isBound: true, entitySetPathExpression: null);
            computeFunctionOnEntityType0.AddParameter("bindingParameter", new Microsoft.OData.Edm.EdmEntityTypeReference(serviceRootType, false));
            model.AddElement(computeFunctionOnEntityType0);

            // Each of these primitive references is nullable. The one named
            // interfaceanyPropertyvalueTypeReference refers to the Boolean kind.
            var stringTypeReference = new Microsoft.OData.Edm.EdmPrimitiveTypeReference(Microsoft.OData.Edm.EdmCoreModel.Instance.GetPrimitiveType(Microsoft.OData.Edm.EdmPrimitiveTypeKind.String), isNullable: true);
            var dateTypeReference = new Microsoft.OData.Edm.EdmPrimitiveTypeReference(Microsoft.OData.Edm.EdmCoreModel.Instance.GetPrimitiveType(Microsoft.OData.Edm.EdmPrimitiveTypeKind.Date), isNullable: true);
            var dateTimeOffsetTypeReference = new Microsoft.OData.Edm.EdmPrimitiveTypeReference(Microsoft.OData.Edm.EdmCoreModel.Instance.GetPrimitiveType(Microsoft.OData.Edm.EdmPrimitiveTypeKind.DateTimeOffset), isNullable: true);
            var interfaceanyPropertyvalueTypeReference = new Microsoft.OData.Edm.EdmPrimitiveTypeReference(Microsoft.OData.Edm.EdmCoreModel.Instance.GetPrimitiveType(Microsoft.OData.Edm.EdmPrimitiveTypeKind.Boolean), isNullable: true);
            // Created without isBound, getDate is an unbound function in "cyverex.graph" that maps
            // a DateTimeOffset property and a time-zone string to a nullable Date.
            var function = new Microsoft.OData.Edm.EdmFunction("cyverex.graph", "getDate", returnType: dateTypeReference);
            function.AddParameter("property", dateTimeOffsetTypeReference);
            function.AddParameter("timeZone", stringTypeReference);

            model.AddElement(function);
            // This non-nullable reference to the entity type serves both as a binding parameter
            // and as the "object" parameter of the two actions below.
            var entityTypeReference = new Microsoft.OData.Edm.EdmEntityTypeReference(model.GetEntityType<entity>(), isNullable: false);
            // This first overload is bound to a single entity and takes partialUpdate (Boolean),
            // the replacement object and a preCondition string.
            var computeFunctionOnEntityType = new Microsoft.OData.Edm.EdmAction("cyverex.graph", "updateWithPreCondition", null, isBound: true, entitySetPathExpression: null);
            computeFunctionOnEntityType.AddParameter("bindingParameter", entityTypeReference);
            computeFunctionOnEntityType.AddParameter("partialUpdate", interfaceanyPropertyvalueTypeReference);
            computeFunctionOnEntityType.AddParameter("object", entityTypeReference);
            computeFunctionOnEntityType.AddParameter("preCondition", stringTypeReference);
            model.AddElement(computeFunctionOnEntityType);
            // The variable is reused only after the first action has been added to the model. This
            // second overload shares the name but is bound to a collection of entities, which is
            // what tells the two apart.
            computeFunctionOnEntityType = new Microsoft.OData.Edm.EdmAction("cyverex.graph", "updateWithPreCondition", null, isBound: true, entitySetPathExpression: null);
            computeFunctionOnEntityType.AddParameter("bindingParameter",
                                                                        Microsoft.OData.Edm.EdmCoreModel.GetCollection(entityTypeReference));
            // The collection-bound overload has no partialUpdate parameter, only the object and
            // the preCondition.
            computeFunctionOnEntityType.AddParameter("object", entityTypeReference);
            computeFunctionOnEntityType.AddParameter("preCondition", stringTypeReference);
            model.AddElement(computeFunctionOnEntityType);
        }

        #endregion Methods
    }
}
