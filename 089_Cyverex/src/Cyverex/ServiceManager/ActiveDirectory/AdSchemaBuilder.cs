/*
 * Defines the OData EDM model for the Active Directory provider in two phases. RegisterTypes
 * receives a model builder and registers the AD entity, complex and enum CLR types under the
 * "microsoft.ad" namespace, together with a replicate action on directoryObject and the msAd
 * singleton. OnPostBuild then runs against the finished EdmModel. It asks the schema manager to
 * load its default schema, caches the domain and partition entity types for IAdProviderModel
 * consumers, and hand-builds bound actions plus one unbound function. OnPostBuild finds types by
 * CLR type or by full name, so it only works after RegisterTypes has put those types into the
 * model.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using directoryObject = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.directoryObject;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    /// <summary>
    /// AD Schema builder
    /// </summary>
    internal sealed class AdSchemaBuilder : ISchemaBuilder, IAdProviderModel
    {
        #region Fields

        /// <summary>
        /// log
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Schema manager whose only use here is the LoadDefaultSchema call at the start of
        /// OnPostBuild.
        /// </summary>
        private readonly IAdSchemaManager schemaManager;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a <see cref="AdSchemaBuilder"/>
        /// </summary>
        /// <param name="logger"></param>
        public AdSchemaBuilder(ILog logger, IAdSchemaManager schemaManager)
        {
            // EnsureThat throws ArgumentNullException when logger is null, so construction fails
            // before any field is set.
            EnsureArg.IsNotNull(logger, nameof(logger));
            this.logger = logger;
            this.schemaManager = schemaManager;
        }

        #endregion

        #region IAdProviderModel

        /// <summary>
        /// Null until OnPostBuild assigns it from the built model, so readers through
        /// IAdProviderModel see a value only after that phase has run.
        /// </summary>
        public IEdmEntityType DomainType { get; private set; }
        /// <summary>
        /// Set in OnPostBuild before the lookupSid and enumeratePartitions actions use it, so that
        /// assignment has to stay ahead of those regions.
        /// </summary>
        public IEdmEntityType PartitionType { get; private set; }

        #endregion

        #region ISchemaBuilder

        /// <summary>
        /// First phase: everything added here lands in the model that OnPostBuild later reads, so
        /// any type OnPostBuild looks up must be registered in this method.
        /// </summary>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // The returned configuration for directoryObject is kept so the replicate action
            // further down can be attached to this entity type.
            var entityTypeConfiguration = modelBuilder.AddEntity<directoryObject>("microsoft.ad");

            modelBuilder.AddEntity<msAdForest>("microsoft.ad");

            modelBuilder.AddEntity<msAdPartition>("microsoft.ad");

            modelBuilder.AddEntity<msAdDomain>("microsoft.ad");

            modelBuilder.AddEntity<msAdRecycleBin>("microsoft.ad");

            // Complex types have no key; these describe structured values such as replication
            // results, security descriptors, access control entries and attribute metadata.
            modelBuilder.AddComplexType<replicationResult>("microsoft.ad");
            modelBuilder.AddComplexType<securityDescriptor>("microsoft.ad");
            modelBuilder.AddComplexType<securityPrincipal>("microsoft.ad");
            modelBuilder.AddComplexType<accessControlEntry>("microsoft.ad");
            modelBuilder.AddComplexType<customAccessControlEntry>("microsoft.ad");
            modelBuilder.AddComplexType<compoundAccessControlEntry>("microsoft.ad");
            modelBuilder.AddComplexType<commonAccessControlEntry>("microsoft.ad");
            modelBuilder.AddComplexType<objectAccessControlEntry>("microsoft.ad");
            modelBuilder.AddComplexType<attributeMetadata>("microsoft.ad");
            modelBuilder.AddComplexType<linkAttributeMetadata>("microsoft.ad");
            modelBuilder.AddComplexType<compoundLink>("microsoft.ad");

            // DNS record shapes, one complex type per record kind plus a default and an empty
            // variant.
            modelBuilder.AddComplexType<dnsRecord>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordA>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordSoa>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordPtr>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordSrv>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordMx>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordTxt>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordWks>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordDefault>("microsoft.ad");
            modelBuilder.AddComplexType<dnsRecordEMPTY>("microsoft.ad");
            modelBuilder.AddComplexType<dnsProperties>("microsoft.ad");
            // Group Policy setting shapes, each registered as a complex type in the same
            // "microsoft.ad" namespace.
            modelBuilder.AddComplexType<gpoPolicySetting>("microsoft.ad");          
            modelBuilder.AddComplexType<gpoAccountPolicy>("microsoft.ad");                              
            modelBuilder.AddComplexType<gpoAuditPolicy>("microsoft.ad");
            modelBuilder.AddComplexType<gpoEventLogPolicy>("microsoft.ad");
            modelBuilder.AddComplexType<gpoRestrictedGroupPolicy>("microsoft.ad");
            modelBuilder.AddComplexType<gpoScriptSetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoScriptsConfigSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSecurityOptions>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSecurityPath>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSecurityFile>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSecurityRegistry>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSystemService>("microsoft.ad");
            modelBuilder.AddComplexType<gpoUserRightsAssignmentPolicy>("microsoft.ad");
            modelBuilder.AddComplexType<gpoAdmPolicy>("microsoft.ad");
            modelBuilder.AddComplexType<gpoRegistrySetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoCertificate>("microsoft.ad");
            modelBuilder.AddComplexType<gpoAutoEnrollmentSettings>("microsoft.ad");            
            modelBuilder.AddComplexType<gpoCertificateSettingsStores>("microsoft.ad");
            modelBuilder.AddComplexType<gpoCertificateSettingsTrustedPublishers>("microsoft.ad");
            modelBuilder.AddComplexType<gpoCertificateSettingsNetworkRetrieval>("microsoft.ad");
            modelBuilder.AddComplexType<gpoCertificateSettingsRevocation>("microsoft.ad");
            modelBuilder.AddComplexType<gpoKeyRoamingSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoEFSSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoEFSRecoveryAgent>("microsoft.ad");
            modelBuilder.AddComplexType<gpoRootCertificate>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSystemCertificate>("microsoft.ad");
            modelBuilder.AddComplexType<gpoRootCertificateSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoCertificateTrustList>("microsoft.ad");
            modelBuilder.AddComplexType<gpoAutomaticCertificate>("microsoft.ad");
            modelBuilder.AddComplexType<gpoAuditSetting>("microsoft.ad");

            modelBuilder.AddComplexType<gpoGlobalSaclSetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSoftwareRestrictionGeneralProperties>("microsoft.ad");
            modelBuilder.AddComplexType<gpoInternetZoneRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoCertificateRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoPathRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoHashRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoEnvironmentPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFolderPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFilePreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoIniFilePreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoRegistryPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoSharePreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoShortcutPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoDevicePreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoDataSourcePreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFolderOptionsPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFolderOptionsPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoGlobalFolderOptionsPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoOpenWithPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoScheduledTasksPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoScheduledTasksV2Preference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoPrinterPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoGlobalPowerOptionPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoGlobalPowerOptionsLegacyXP>("microsoft.ad");
            modelBuilder.AddComplexType<gpoPowerSchemeLegacyXP>("microsoft.ad");
            modelBuilder.AddComplexType<gpoRegionalOptionsPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoServicesPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoIEPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoNetworkOptionsPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoLocalUserSetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoLocalGroupSetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoStartMenuSetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoDriveMapPreference>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFirewallRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFirewallGlobalSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoConnectionSecurityRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoProfileSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoConnectionSecurityAuthenticationSet>("microsoft.ad");
            modelBuilder.AddComplexType<gpoConnectionSecurityPhase1CryptographicSet>("microsoft.ad");
            modelBuilder.AddComplexType<gpoConnectionSecurityPhase2CryptographicSet>("microsoft.ad");
            modelBuilder.AddComplexType<gpoNrptGlobalSetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoNrptRuleSetting>("microsoft.ad");
            modelBuilder.AddComplexType<gpoCapPolicy>("microsoft.ad");
            modelBuilder.AddComplexType<gpoEnforcementMode>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFilePublisherRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFilePathRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoFileHashRule>("microsoft.ad");
            modelBuilder.AddComplexType<gpoQoSPolicy>("microsoft.ad");
            modelBuilder.AddComplexType<gpoQoSAdvancedSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoQoSAdvancedSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoQoSAdvancedSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoInternetExplorerSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoRemoteInstallationSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoLink>("microsoft.ad");                       
            modelBuilder.AddComplexType<gpoWmiQuery>("microsoft.ad");
            modelBuilder.AddComplexType<gpoIPSecPolicy >("microsoft.ad");
            modelBuilder.AddComplexType<gpoWLanPolicy >("microsoft.ad");
            modelBuilder.AddComplexType<gpoLanPolicy >("microsoft.ad");
            modelBuilder.AddComplexType<gpoNapTracingSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoNapEnforcementClientSettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoNapUISettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoNapNHraRequestPolicySettings>("microsoft.ad");
            modelBuilder.AddComplexType<gpoTrustedServerGroupSettings>("microsoft.ad");

            // Registered so OnPostBuild can find "microsoft.ad.userLoginResponse" by name as the
            // loginUser result type.
            modelBuilder.AddComplexType<userLoginResponse>("microsoft.ad");

            // Enumerations are registered in the same namespace as the types whose properties use
            // them.
            modelBuilder.AddEnumType<samAccountType>("microsoft.ad");
            modelBuilder.AddEnumType<groupScope>("microsoft.ad");
            modelBuilder.AddEnumType<groupCategory>("microsoft.ad");
            modelBuilder.AddEnumType<trustType>("microsoft.ad");
            modelBuilder.AddEnumType<trustDirection>("microsoft.ad");
            modelBuilder.AddEnumType<trustAttributes>("microsoft.ad");

            // Declared through the builder rather than as a raw EdmAction: replicate is bound to
            // directoryObject, takes a string collection targetDCs and returns a collection of the
            // replicationResult complex type registered above.
            var actionConfiguration = entityTypeConfiguration
                .Action("replicate");
            actionConfiguration.CollectionParameter<string>("targetDCs");
            actionConfiguration.ReturnsCollection<replicationResult>();

            // Unlike every other registration here, this entity is passed null instead of
            // "microsoft.ad" as its namespace.
            modelBuilder.AddEntity<domainController>(null);

            // Exposes msAdRoot as the singleton named "msAd"; the enumeratePartitions action and
            // one getByIds overload are bound to this root type.
            modelBuilder.AddSingleton<msAdRoot>("msAd", "microsoft.ad");
        }

        /// <summary>
        /// Second phase, run on the built EdmModel. It adds operations by constructing Edm elements
        /// directly and calling model.AddElement for each.
        /// </summary>
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
            // Called before any type lookup or action construction in this method.
            schemaManager.LoadDefaultSchema();

            this.DomainType = model.GetEntityType<msAdDomain>();
            this.PartitionType = model.GetEntityType<msAdPartition>();
           
            #region lookupSid Action

            // Looked up by its full name, which is the "microsoft.ad" namespace from RegisterTypes
            // plus the CLR type name.
            var directoryObjectType = model.GetEntityType("microsoft.ad.directoryObject") as EdmEntityType;
            // Nullable reference, used only as lookupSid's return type, so that action's declared
            // result may be null.
            var directoryObjectEntityTypeReference = new EdmEntityTypeReference(directoryObjectType, true);

            // isBound: true makes the first added parameter the binding parameter, so the order of
            // AddParameter calls below matters.
            var lookupSidAction = new EdmAction("cyverex.graph", "lookupSid", directoryObjectEntityTypeReference, isBound: true, entitySetPathExpression: null);
            // Booleans here are nullable while strings are non-nullable; stringType is reused by
            // most later actions.
            var boolType = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.Boolean), true);
            var stringType = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), false);
            // Binds lookupSid to a non-nullable partition, which relies on PartitionType having
            // been assigned above.
            lookupSidAction.AddParameter("bindingParameter", new EdmEntityTypeReference(PartitionType, false));
            lookupSidAction.AddParameter("objectSid", stringType);
            lookupSidAction.AddParameter("lookupDeleted", boolType);
            lookupSidAction.AddParameter("lookupPartialReplica", boolType);
            model.AddElement(lookupSidAction);

            #endregion

            #region enumeratePartitions Action

            // The root type behind the msAd singleton, reused as the binding type for
            // enumeratePartitions and the second getByIds overload.
            var msAdRootType = model.GetEntityType<msAdRoot>();
            var partitionEntityTypeRef = new EdmEntityTypeReference(PartitionType, true);
            // The action is declared with a collection of partitions as its return type.
            // Its binding parameter is the non-nullable msAdRoot type.
            var enumeratePartitionsAction = new EdmAction("cyverex.graph", "enumeratePartitions", new EdmCollectionTypeReference(new EdmCollectionType(partitionEntityTypeRef)), isBound: true, entitySetPathExpression: null);
            enumeratePartitionsAction.AddParameter("bindingParameter", new EdmEntityTypeReference(msAdRootType, false));
            // domainName, user and password are all required non-nullable strings.
            enumeratePartitionsAction.AddParameter("domainName", stringType);
            enumeratePartitionsAction.AddParameter("user", stringType);
            enumeratePartitionsAction.AddParameter("password", stringType);
            model.AddElement(enumeratePartitionsAction);

            #endregion

            #region undelete Action

            // Non-nullable directoryObject reference shared as binding type and result element
            // type by undelete, getByIds and getLinks.
            var directoryObjTypeReference = new EdmEntityTypeReference(directoryObjectType, isNullable: false);
           
            // First undelete overload: bound to a single directoryObject with no other parameters,
            // returning that object type.
            var undeleteAction = new EdmAction("cyverex.graph", "undelete", directoryObjTypeReference, isBound: true, entitySetPathExpression: null);
            undeleteAction.AddParameter("bindingParameter", directoryObjTypeReference);
            model.AddElement(undeleteAction);

            // FindType returns the type by full name; the cast gives the entity type needed for
            // the recycle bin binding reference.
            var msAdRecycleBinType = model.FindType("microsoft.ad.msAdRecycleBin") as EdmEntityType;
            var msAdRecycleBinReference = new EdmEntityTypeReference(msAdRecycleBinType, isNullable: false);

            // Second action with the same name. OData tells bound overloads apart by their binding
            // parameter type, here the recycle bin rather than a directoryObject.
            undeleteAction = new EdmAction("cyverex.graph", "undelete", directoryObjTypeReference, isBound: true, entitySetPathExpression: null);
            undeleteAction.AddParameter("bindingParameter", msAdRecycleBinReference);
            undeleteAction.AddParameter("id", stringType);
            undeleteAction.AddParameter("objectType", stringType);
            // Optional, so a caller can supply only id and objectType; its type is the
            // directoryObject entity reference itself.
            undeleteAction.AddOptionalParameter("properties", directoryObjTypeReference);
            model.AddElement(undeleteAction);

            #endregion

            #region getByIds Action

            // getByIds bound to the recycle bin takes just a collection of non-nullable id strings
            // and returns a collection of directoryObjects.
            var getByIdsAction = new EdmAction("cyverex.graph", "getByIds", new EdmCollectionTypeReference(new EdmCollectionType(directoryObjTypeReference)), isBound: true, entitySetPathExpression: null);
            getByIdsAction.AddParameter("bindingParameter", msAdRecycleBinReference);
            getByIdsAction.AddParameter("ids", EdmCoreModel.GetCollection(stringType));
            model.AddElement(getByIdsAction);

            // Overload bound to msAdRoot. ids and properties are required, while partitionIds,
            // showDeleted and forestId may be left out.
            getByIdsAction = new EdmAction("cyverex.graph", "getByIds", new EdmCollectionTypeReference(new EdmCollectionType(directoryObjTypeReference)), isBound: true, entitySetPathExpression: null);
            getByIdsAction.AddParameter("bindingParameter", new EdmEntityTypeReference(msAdRootType, false));
            getByIdsAction.AddParameter("ids", EdmCoreModel.GetCollection(stringType));
            getByIdsAction.AddParameter("properties", EdmCoreModel.GetCollection(stringType));
            getByIdsAction.AddOptionalParameter("partitionIds", EdmCoreModel.GetCollection(stringType));
            // A non-nullable boolean type for an optional parameter, so a value has to be non-null
            // when given.
            getByIdsAction.AddOptionalParameter("showDeleted", EdmCoreModel.Instance.GetBoolean(false));
            getByIdsAction.AddOptionalParameter("forestId", stringType);
            model.AddElement(getByIdsAction);

            #endregion

            #region getLinks Action
            
            // Bound to a single directoryObject and returns a collection of directoryObjects.
            var getLinksAction = new EdmAction("cyverex.graph", "getLinks", new EdmCollectionTypeReference(new EdmCollectionType(directoryObjTypeReference)), isBound: true, entitySetPathExpression: null);
            getLinksAction.AddParameter("bindingParameter", directoryObjTypeReference);
            // Optional linkProperty sits before the required properties parameter; parameter
            // names, not positions, identify them in an OData action body.
            getLinksAction.AddOptionalParameter("linkProperty", EdmCoreModel.GetCollection(stringType));
            getLinksAction.AddParameter("properties", EdmCoreModel.GetCollection(stringType));
            getLinksAction.AddOptionalParameter("useGlobalCatalog", EdmCoreModel.Instance.GetBoolean(false));
            model.AddElement(getLinksAction);

            #endregion

            #region loginUser Action

            // "microsoft.ad.user" is not among the types RegisterTypes adds, so it has to be in
            // the model by other means before this lookup runs.
            var userType = model.GetEntityType("microsoft.ad.user") as EdmEntityType;
            // Finds the complex type registered in RegisterTypes; the nullable reference below
            // allows a null login result.
            var userLoginResponseType = model.GetComplexType("microsoft.ad.userLoginResponse");
            var userEntityTypeReference = new EdmEntityTypeReference(userType, false);
            var userLoginResponseComplexTypeReference = new EdmComplexTypeReference(userLoginResponseType, true);

            // loginUser is bound to a non-nullable user and takes a required password string.
            var loginUserAction = new EdmAction("cyverex.graph", "loginUser", userLoginResponseComplexTypeReference, isBound: true, entitySetPathExpression: null);
            loginUserAction.AddParameter("bindingParameter", userEntityTypeReference);
            loginUserAction.AddParameter("password", stringType);
            model.AddElement(loginUserAction);

            #endregion
           
            // Functions go into "microsoft.ad", while every action above uses "cyverex.graph".
            // Callers qualify each operation with its own namespace.
            BuildFunctions("microsoft.ad", model);

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds an unbound function to the given namespace. Unlike the actions above, it is not
        /// tied to an entity type and is called by its qualified name.
        /// </summary>
        private void BuildFunctions(string @namespace, EdmModel model)
        {
            // The three-argument EdmFunction constructor creates an unbound function; it returns a
            // non-nullable boolean.
            var linkContainsFunction = new EdmFunction(@namespace, "linkContains", EdmCoreModel.Instance.GetBoolean(false));
            {
                // Both property and value are required non-nullable strings, so a call must supply
                // both.
                linkContainsFunction.AddParameter("property", EdmCoreModel.Instance.GetString(false));
                linkContainsFunction.AddParameter("value", EdmCoreModel.Instance.GetString(false));
                // The function is added inside the brace block, so it is registered exactly once
                // per BuildFunctions call.
                model.AddElement(linkContainsFunction);
            }
        }

        #endregion
    }
}
