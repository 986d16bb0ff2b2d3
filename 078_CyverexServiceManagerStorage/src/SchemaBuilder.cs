/*
 * Describes the storage part of the OData model in two phases. RegisterTypes runs against the
 * model builder and adds the storage settings entity with its bound actions and their parameters.
 * OnPostBuild runs on the finished EdmModel and adds elements directly: a bound compactStorage
 * action on the service root type and an unbound getDate function. Both added elements use the
 * same namespace string.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Storage {
    public sealed class SchemaBuilder : ISchemaBuilder {

        public SchemaBuilder() {
        }

        public void RegisterTypes(IModelBuilder modelBuilder) {
            // Storage settings
            var storageSettingsBuilder = modelBuilder.AddEntity<storageSettings>();

            // Actions
            var configureDatabaseAction = storageSettingsBuilder.Action("configureDatabase");
            // The server has no default and must be sent; database is required yet has a default
            // value.
            configureDatabaseAction.Parameter<string>("server").Required();
            configureDatabaseAction.Parameter<string>("database")
                .Required()
                .HasDefaultValue("Cyverex.SvcMgr");
            configureDatabaseAction.Parameter<string>("databasePath")
                .Optional()
                .HasDefaultValue(@"%programdata%\Cyverex Software\Guardian\database\Cyverex.SvcMgr.mdf");
            configureDatabaseAction.Parameter<bool>("sqlAuthentication").Optional();
            configureDatabaseAction.Parameter<string>("user").Optional();
            configureDatabaseAction.Parameter<string>("password").Optional();
            configureDatabaseAction.Parameter<string>("additionalParameters").Optional();
            // Defaults are given as text even for boolean and integer parameters, here "true".
            configureDatabaseAction.Parameter<bool>("restart").Optional().HasDefaultValue("true");
            configureDatabaseAction.Parameter<bool>("copyData").Optional().HasDefaultValue("true");
            configureDatabaseAction.Parameter<bool>("overrideOwner").Optional().HasDefaultValue("false");
            configureDatabaseAction.Parameter<bool>("createMissingDatabase").Optional().HasDefaultValue("false");
            // grantOwner and grantSysAdmin each take a single required login.
            storageSettingsBuilder.Action("grantOwner")
                .Parameter<string>("login").Required();
            storageSettingsBuilder.Action("grantSysAdmin")
                .Parameter<string>("login").Required();
            // runDiagnostics requires only the command; its four other parameters are optional
            // with defaults.
            var runDiagnosticsAction = storageSettingsBuilder.Action("runDiagnostics");
            runDiagnosticsAction.Parameter<string>("command").Required();
            runDiagnosticsAction.Parameter<int>("timeout").Optional().HasDefaultValue("0");
            runDiagnosticsAction.Parameter<bool>("collectOutput").Optional().HasDefaultValue("false");
            runDiagnosticsAction.Parameter<bool>("wait").Optional().HasDefaultValue("false");
            runDiagnosticsAction.Parameter<bool>("master").Optional().HasDefaultValue("false");
        }

        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector) {
            // Entity type
            IEdmEntityType rootType = model.GetEntityType<serviceRoot>();

            #region Compact storage operation
            // The null return type makes the action return nothing; isBound true means its first
            // parameter is the binding parameter.
            EdmAction compactStorageAction = new EdmAction(
                "cyverex.graph",
                "compactStorage",
                null,
                isBound: true,
                null
            );
            // Binds the action to a non-nullable instance of the service root type, so it is
            // invoked on the root.
            compactStorageAction.AddParameter("bindingParameter", new EdmEntityTypeReference(rootType, false));
            model.AddElement(compactStorageAction);
            #endregion

            #region Time zone function
            // The input property is a nullable DateTimeOffset, while the result is a nullable
            // Date, so the function maps a point in time to a calendar day.
            EdmPrimitiveTypeReference dateTimeType = new EdmPrimitiveTypeReference(
                EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.DateTimeOffset),
                isNullable: true
            );
            EdmPrimitiveTypeReference dateType = new EdmPrimitiveTypeReference(
                EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.Date),
                isNullable: true
            );
            EdmPrimitiveTypeReference stringType = new EdmPrimitiveTypeReference(
                EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String),
                isNullable: true
            );
            // With only three arguments the function is unbound and not composable, and getDate
            // returns the nullable Date type.
            EdmFunction getDateFunction = new EdmFunction(
                "cyverex.graph",
                "getDate",
                dateType
            );
            getDateFunction.AddParameter("property", dateTimeType);
            // The time zone is passed as a nullable string, in order after the property parameter.
            getDateFunction.AddParameter("timeZone", stringType);
            model.AddElement(getDateFunction);
            #endregion

        }

    }

}
