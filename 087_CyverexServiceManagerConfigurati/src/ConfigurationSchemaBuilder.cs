/*
 * Registers the OData types, singletons, entity sets and actions for the configuration service,
 * then adds two actions straight onto the built model. RegisterTypes goes through the model
 * builder and runs before the model exists. OnPostBuild works on the finished EdmModel instead. It
 * looks up entity types by full name, so those types must already be in the model when it runs.
 * Most operations are actions on the managedTenant collection or on single connectionCredential
 * entities.
 */
using Cyverex.ServiceManager.Configuration.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration
{
    public sealed class ConfigurationSchemaBuilder : ISchemaBuilder
    {
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            modelBuilder.AddComplexType<Schema.Contracts.Models.Contracts.timeZoneInfo>();

            // The builder returned by AddEntity is kept so that MediaType can be applied to the
            // auxiliaryFileObject registration.
            var auxiliaryFile = modelBuilder.AddEntity<auxiliaryFileObject>();
            auxiliaryFile.MediaType();

            modelBuilder.AddComplexType<serviceNamespace>();
            // consent lists appPermission values; the derived details type has an id, which the
            // convention builder would otherwise take for an entity key.
            modelBuilder.AddComplexType<appPermissionDetails>();

            // Singleton names such as "root" are the names clients address, not the CLR type
            // names. loadAnnotations is bound to root and declares no parameters or return type.
            var rootType = modelBuilder.AddSingleton<serviceRoot>("root");
            rootType.Action("loadAnnotations");

            modelBuilder.AddSingleton<configurationRoot>("configuration");

            modelBuilder.AddSingleton<settingsRoot>("settings");

            modelBuilder.AddSingleton<systemRoot>("system");

            var connectionCredentialType = modelBuilder.AddEntitySet<connectionCredential>("connectionCredentials");

            var managedTenantType = modelBuilder.AddEntitySet<managedTenant>("managedTenants");

            // The managedPartition set is exposed as "managedDomains", so its entity set name
            // differs from its type name.
            modelBuilder.AddEntitySet<managedPartition>("managedDomains");

            // Actions bound to the managedTenant collection have no entity instance behind them,
            // so the account details come in as parameters. Only password is optional here.
            var tenantGrantMethod = managedTenantType.Collection.Action("grant");
            tenantGrantMethod.Parameter<string>("accountName");
            tenantGrantMethod.Parameter<string>("appUrl");
            tenantGrantMethod.Parameter<string>("password").Optional();
            tenantGrantMethod.Returns<webLink>();

            // check returns a consentState. Both password and refreshToken are optional, so a
            // caller can pass either one, both or neither.
            var credentialMethod = managedTenantType.Collection.Action("check");
            credentialMethod.Parameter<credentialType>("serviceType");
            credentialMethod.Parameter<string>("accountName");
            credentialMethod.Parameter<string>("password").Optional();
            credentialMethod.Parameter<string>("refreshToken").Optional();
            credentialMethod.Returns<consentState>();

            var requestDeviceCodeMethod = managedTenantType.Collection.Action("requestDeviceCode");
            requestDeviceCodeMethod.Parameter<credentialType>("serviceType");
            requestDeviceCodeMethod.Parameter<string>("accountName");
            requestDeviceCodeMethod.Parameter<string>("tenantId").Optional();
            requestDeviceCodeMethod.Returns<deviceCodeRequest>();

            // pollDeviceCode drops serviceType and instead requires clientId, scope and
            // deviceCode. Only tenantId is optional.
            var pollDeviceCodeMethod = managedTenantType.Collection.Action("pollDeviceCode");
            pollDeviceCodeMethod.Parameter<string>("accountName");
            pollDeviceCodeMethod.Parameter<string>("tenantId").Optional();
            pollDeviceCodeMethod.Parameter<string>("clientId");
            pollDeviceCodeMethod.Parameter<string>("scope");
            pollDeviceCodeMethod.Parameter<string>("deviceCode");
            pollDeviceCodeMethod.Returns<deviceCodeResponse>();

            var exchangeAuthCodeMethod = managedTenantType.Collection.Action("exchangeAuthCode");
            exchangeAuthCodeMethod.Parameter<credentialType>("serviceType");
            exchangeAuthCodeMethod.Parameter<string>("accountName");
            exchangeAuthCodeMethod.Parameter<string>("authorizationCode");
            exchangeAuthCodeMethod.Returns<string>();

            // These actions are bound to a single connectionCredential, which takes the place of
            // the account parameters that the collection-bound actions need. That is why grant
            // takes only appUrl and pollDeviceCode takes only scope and deviceCode.
            connectionCredentialType.Action("check")
                .ReturnsCollection<messageItem>();

            connectionCredentialType.Action("checkConsent")
                .Returns<consentState>();

            connectionCredentialType.Action("grantAccess");

            var grantMethod = connectionCredentialType.Action("grant");
            grantMethod.Parameter<string>("appUrl");
            grantMethod.Returns<webLink>();
            connectionCredentialType.Action("requestDeviceCode")
                .Returns<deviceCodeRequest>();
            var pollCodeMethod = connectionCredentialType.Action("pollDeviceCode");
            pollCodeMethod.Parameter<string>("scope");
            pollCodeMethod.Parameter<string>("deviceCode");
            pollCodeMethod.Returns<deviceCodeResponse>();
        }

        /// <summary>
        /// Actions are built with raw EDM types here because they bind to graph types by
        /// namespace-qualified name. Both are bound (isBound true) and have no entity set path
        /// (null).
        /// </summary>
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
            // A nullable string reference, shared by copy's optional name parameter and by
            // generateName as both its return type and its optional parameter.
            var message = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), true);

            var directoryObjectType = model.GetEntityType("cyverex.graph.directoryObject");
            var directoryObject = new EdmEntityTypeReference(directoryObjectType, true);
            // copy binds to a single non-nullable directoryObject and returns a nullable
            // directoryObject.
            var copyMethod = new EdmAction("cyverex.graph", "copy", directoryObject, true, null);
            copyMethod.AddParameter("bindingParameter", new EdmEntityTypeReference(directoryObjectType, false));
            copyMethod.AddOptionalParameter("name", message);
            model.AddElement(copyMethod);

            var entityType = model.GetEntityType("cyverex.graph.entity");
            var entityRef = new EdmEntityTypeReference(entityType, false);
            // generateName binds to a collection of entity, not to one instance, and returns a
            // string.
            var collectionType = new EdmCollectionTypeReference(new EdmCollectionType(entityRef));
            var generateNameMethod = new EdmAction("cyverex.graph", "generateName", message, true, null);

            generateNameMethod.AddParameter("bindingParameter", collectionType);
            generateNameMethod.AddOptionalParameter("originalName", message);
            model.AddElement(generateNameMethod);
        }
    }
}
