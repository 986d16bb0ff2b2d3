/*
 * Builds the OData schema that combines the Microsoft Graph model with custom types and Graph
 * extensions. RegisterTypes first declares CLR-backed entities, complex types and enums. After the
 * model is built, OnPostBuild copies the Graph schema's types and adds navigation properties to
 * the tenant entity for each Graph entity set and singleton, and to the recycle-bin entity for
 * directory-object sets. It then merges the copy into the built model. Only after that merge do
 * the remaining steps add bound actions, annotated sync properties, soft links and va_-prefixed
 * properties, because they look up Graph types by full name. The unextended Graph model from
 * graphSchema is the reference for which properties are genuine Graph members.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;
using Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using static MoreLinq.Extensions.ForEachExtension;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Office365
{
    /// <summary>
    /// Works in two phases against one model: type registration before the model is built, then
    /// changes to the finished EdmModel in OnPostBuild. No state is kept between the phases apart
    /// from the two injected dependencies.
    /// </summary>
    internal sealed class OfficeSchemaBuilder : ISchemaBuilder
    {
        /// <summary>
        /// Receives warnings for Graph container elements that cannot be mapped onto the tenant. It
        /// is also handed to EdmModelCopy when the Graph schema is copied.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Source of the unextended Graph model. GetModel exposes it directly, and the config-type
        /// and federation-config builders compare against it to drop properties that Graph itself
        /// does not declare.
        /// </summary>
        private readonly IMsGraphSchema graphSchema;

        /// <summary>
        /// Both arguments are checked with EnsureThat, so a null dependency fails here with an
        /// argument exception rather than later inside OnPostBuild.
        /// </summary>
        public OfficeSchemaBuilder(ILog logger, IMsGraphSchema graphSchema)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));
            EnsureArg.IsNotNull(graphSchema, nameof(graphSchema));
            this.logger = logger;
            this.graphSchema = graphSchema;
        }

        /// <summary>
        /// Several namespaces are passed explicitly, so later lookups by full name
        /// ("microsoft.graph.msGraphTenant", "cyverex.graph.softLink" and so on) depend on these
        /// namespace strings matching exactly.
        /// </summary>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // The root singleton goes into the Graph namespace, next to the tenant and recycle-bin
            // entities whose full names OnPostBuild resolves.
            modelBuilder.AddSingleton<msGraphRoot>("msGraph", "microsoft.graph");

            // The Azure role types share their own namespace. AddCustomProperties resolves the
            // assignment entity by its full name in this namespace, so the string here and the one
            // there must agree.
            modelBuilder.AddEntity<azureRoleAssignment>("cyverex.azureRM");
            modelBuilder.AddEntity<azureRoleDefinition>("cyverex.azureRM");

            modelBuilder.AddComplexType<azurePrincipal>("cyverex.azureRM");
            modelBuilder.AddComplexType<azurePermission>("cyverex.azureRM");
            // roleAssignmentDetails gets its scheduleInfo property only later, in
            // AddRoleManagementSchema, which copies the type from the Graph eligibility request.
            modelBuilder.AddComplexType<roleAssignmentDetails>("cyverex.graph");

            // The tenant entity starts with only this contained collection. ExtendTenantEntityType
            // later adds one navigation per Graph entity set or singleton, once the Graph copy
            // exists.
            modelBuilder.AddEntity<msGraphTenant>("microsoft.graph")
                .ContainsMany(t => t.azureResourcesAdministrators);

            // Registered here with no members of its own. RegisterRecycleBinType fills it with
            // navigations to directory-object sets, and AddUndelete binds actions to it.
            modelBuilder.AddEntity<msGraphRecycleBin>("microsoft.graph");

            // No namespace is passed, yet AddCustomProperties finds this enum in the custom graph
            // namespace. The builder's default namespace must therefore resolve there, or the
            // sync-status properties get no type.
            modelBuilder.AddEnumType<syncStatus>();

            //CAP
            modelBuilder.AddComplexType<conditionalAccessPolicyEntry>("microsoft.graph");
            // These complex and enum types back the va_ properties that AddCapSchema adds to
            // conditionalAccessPolicy. AddCapSchema looks each one up through nameof in the Graph
            // namespace, so the namespace passed here has to stay microsoft.graph.
            modelBuilder.AddComplexType<conditionalAccessEntityLink>("microsoft.graph");
            modelBuilder.AddComplexType<conditionalAccessApplication>("microsoft.graph");
            modelBuilder.AddComplexType<conditionalAccessUserAction>("microsoft.graph");
            modelBuilder.AddComplexType<conditionalAccessDeviceState>("microsoft.graph");
            modelBuilder.AddComplexType<conditionalAccessExternalTenant>("microsoft.graph");
            modelBuilder.AddComplexType<conditionalAccessAuthStrength>("microsoft.graph");
            modelBuilder.AddEnumType<grantControlsRelationship>("microsoft.graph");

            // The two MS365 assignment types are the element types of the assignedMS365Apps and
            // assignedMS365Licenses collections that AddLicenseDisplayNameProperties adds to users
            // and groups. strongAuthenticationStatus is read back by CLR type in AddMfaSchema.
            modelBuilder.AddComplexType<assignedMS365App>("cyverex.graph");
            modelBuilder.AddComplexType<assignedMS365License>("cyverex.graph");
            modelBuilder.AddEnumType<strongAuthenticationStatus>("microsoft.graph");

            //PermissionGrants
            modelBuilder.AddEntity<permissionGrantEntity>("cyverex.graph");
            // permissionGrant and resourceAccess are element types that AddPermissionGrantsSchema
            // resolves in the default custom namespace. permissionGrantEntity becomes the target
            // of the service principal's grant navigation.
            modelBuilder.AddComplexType<permissionGrant>("cyverex.graph");
            modelBuilder.AddComplexType<resourceAccess>("cyverex.graph");
            modelBuilder.AddEnumType<scopeType>("cyverex.graph");
            modelBuilder.AddEnumType<consentType>("cyverex.graph");

            //AppRoles
            modelBuilder.AddComplexType<appRoleAssignmentDetails>("cyverex.graph");
            modelBuilder.AddComplexType<resourceAccess>("cyverex.graph");

            // PreAuthorized Applications
            modelBuilder.AddComplexType<preAuthorizedApplication>("cyverex.graph");
        }

        /// <summary>
        /// Order matters throughout. The tenant and recycle-bin navigations are added while the
        /// Graph types still sit in the copy. Then the copy is merged. Only after that do the later
        /// steps run, since they resolve Graph types such as directoryObject, user and
        /// conditionalAccessPolicy in the merged model.
        /// </summary>
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
            EnsureArg.IsNotNull(model, nameof(model));
            // The raw Graph model drives both the copy and the container walks below. Its entity
            // container, not the built model's, decides which sets and singletons become
            // navigations.
            var graphModel = graphSchema.GetModel();

            var mainModel = model;
            // The copy holds the Graph structured types keyed by full name and is given the built
            // model's entity type. Both navigation passes look up their targets in this copy, so
            // the targets are the copied types that MergeTo later brings into the main model.
            var modelCopy = EdmModelCopy.CopyFrom(logger, graphModel, model.GetEntityType<entity>());

            // The tenant type comes from the built model, so the navigations added to it point
            // from a registered entity to copied Graph types.
            var tenantType = mainModel.FindType("microsoft.graph.msGraphTenant") as EdmEntityType;

            ExtendTenantEntityType(graphModel, modelCopy, tenantType);

            var recycleBinType = mainModel.FindType("microsoft.graph.msGraphRecycleBin") as EdmEntityType;

            RegisterRecycleBinType(graphModel, modelCopy, recycleBinType);

            // After this merge the copied Graph types are part of the model. Every following step
            // relies on that when it resolves microsoft.graph names.
            modelCopy.MergeTo(model, annotationCollector);

            // Uses the same tenant instance that received the Graph navigations above.
            AddRunCrawler(model, tenantType);
            AddUndelete(model);
            AddCustomProperties(model, annotationCollector);
            AddLicenseDisplayNameProperties(model);

            // new conditional access schema implementation
            AddCapSchema(model);
            // Role, domain, MFA, permission-grant and app-role extensions each look up Graph and
            // cyverex types by full name; a type missing from the model makes the cast yield null
            // and the following member call throw.
            AddRoleManagementSchema(model);
            AddDomainSchema(model);
            AddMfaSchema(model);
            AddPermissionGrantsSchema(model);
            AddAppRolesSchema(model);
        }

        /// <summary>
        /// Returns the unextended Graph schema, not the model assembled in OnPostBuild.
        /// CreateComplexType relies on this to tell Graph properties apart from added ones.
        /// </summary>
        public IEdmModel GetModel()
        {
            return this.graphSchema.GetModel();
        }

        /// <summary>
        /// Mirrors the Graph container on the tenant entity. Each entity set becomes a many-valued
        /// navigation and each singleton a zero-or-one navigation, named like the container element
        /// and targeting the copied type with the same full name. For example, an entity set named
        /// users of microsoft.graph.user would become tenant.users with multiplicity Many. The
        /// navigations are not contained, so the tenant only references their targets.
        /// </summary>
        private void ExtendTenantEntityType(IEdmModel model, EdmModelCopy modelCopy, EdmEntityType tenantType)
        {
            foreach (IEdmEntityContainerElement containerElement in model.EntityContainer.Elements)
            {
                IEdmStructuredType? targetType;
                // Many is the default for entity sets; only the singleton branch lowers it.
                var multiplicity = EdmMultiplicity.Many;

                if (containerElement.ContainerElementKind == EdmContainerElementKind.EntitySet)
                {
                    var entitySet = (IEdmEntitySet)containerElement;
                    // TryGetValue leaves targetType null when the copy has no type of that name,
                    // which sends the element to the warning below.
                    modelCopy.StructuredTypes.TryGetValue(entitySet.Type.AsElementType().FullTypeName(), out targetType);
                }
                else if (containerElement.ContainerElementKind == EdmContainerElementKind.Singleton)
                {
                    var entitySet = (IEdmSingleton)containerElement;
                    modelCopy.StructuredTypes.TryGetValue(entitySet.Type.FullTypeName(), out targetType);
                    // A singleton holds at most one instance, so its navigation may also be empty.
                    multiplicity = EdmMultiplicity.ZeroOrOne;
                }
                else
                {
                    // Other kinds, such as function or action imports, have no type to navigate
                    // to, so they are logged and skipped.
                    logger.WarnFormat("containerElement kind is not supported. Element: {0} Kind: {1}",
                        containerElement.Name, containerElement.ContainerElementKind);
                    continue;
                }

                // A missing type and a type that is complex rather than an entity both end in the
                // "not found" warning, since only an entity type is accepted as a target.
                if (targetType is IEdmEntityType gType)
                {
                    var navigationProperty = new EdmNavigationPropertyInfo
                    {
                        Name = containerElement.Name,
                        ContainsTarget = false,
                        TargetMultiplicity = multiplicity,
                        Target = gType
                    };
                    // The navigation is one-directional: the target type gets no partner property
                    // pointing back to the tenant.
                    tenantType.AddProperty(EdmNavigationProperty.CreateNavigationProperty(tenantType, navigationProperty));
                }
                else
                {
                    logger.WarnFormat("Type for containerElement is not found. Element: {0}", containerElement.Name);
                }
            }
        }

        /// <summary>
        /// Gives conditionalAccessRoot an agreements navigation copied from
        /// termsOfUseContainer.agreements, with the same multiplicity and element type but not
        /// contained. The null-forgiving operators only silence nullable analysis; if either type
        /// or the source property is missing, the member access throws.
        /// </summary>
        private void UpdateConditionalAccessRoot(IEdmModel model)
        {
            var entityType = model.FindType("microsoft.graph.conditionalAccessRoot") as EdmEntityType;
            var policyEntrySet = ((model.FindType("microsoft.graph.termsOfUseContainer") as EdmEntityType)!.FindProperty("agreements") as EdmNavigationProperty)!;

            var navigationProperty = new EdmNavigationPropertyInfo
            {
                Name = "agreements",
                ContainsTarget = false,
                TargetMultiplicity = policyEntrySet.TargetMultiplicity(),
                Target = policyEntrySet.Type.Definition.AsElementType() as IEdmEntityType
            };
            entityType!.AddProperty(EdmNavigationProperty.CreateNavigationProperty(entityType, navigationProperty));
        }

        /// <summary>
        /// Gives the recycle-bin entity one many-valued navigation per Graph entity set whose
        /// element type derives directly from directoryObject, minus a fixed exclusion list. The
        /// base-type check compares object references in the copy, so a type two levels below
        /// directoryObject does not match. Singletons and other container kinds are ignored without
        /// a warning.
        /// </summary>
        private void RegisterRecycleBinType(IEdmModel graphModel, EdmModelCopy modelCopy, EdmEntityType recycleBinType)
        {
            // find all EntitySet<directoryObject> containerElement's types
            modelCopy.StructuredTypes.TryGetValue("microsoft.graph.directoryObject", out var directoryObjectType);
            // Full names compared case-insensitively against each candidate type. Sets of these
            // types get no recycle-bin navigation even though they derive from directoryObject.
            var removeTypes = new[] { "microsoft.graph.organization",
                "microsoft.graph.directoryRole",
                "microsoft.graph.directoryRoleTemplate",
                "microsoft.graph.directorySettingTemplate",
                "microsoft.graph.resourceSpecificPermissionGrant" };

            foreach (IEdmEntityContainerElement containerElement in graphModel.EntityContainer.Elements)
            {
                IEdmStructuredType? entityType;
                if (containerElement.ContainerElementKind == EdmContainerElementKind.EntitySet)
                {
                    var entityContainer = (IEdmEntitySet)containerElement;
                    modelCopy.StructuredTypes.TryGetValue(entityContainer.Type.AsElementType().FullTypeName(), out entityType);

                    // Example: a set named groups of microsoft.graph.group, whose base is
                    // directoryObject and which is not in the list, would become
                    // recycleBin.groups. A set of microsoft.graph.organization is dropped by the
                    // list.
                    if (entityType.BaseType == directoryObjectType &&
                        !removeTypes.Any(item => item.Equals(entityType.FullTypeName(), StringComparison.OrdinalIgnoreCase)))
                    {
                        // As with the tenant navigations, these are not contained and take the
                        // entity set's name.
                        var navigationProperty = new EdmNavigationPropertyInfo
                        {
                            Name = containerElement.Name,
                            ContainsTarget = false,
                            TargetMultiplicity = EdmMultiplicity.Many,
                            Target = (IEdmEntityType)entityType
                        };
                        recycleBinType.AddProperty(EdmNavigationProperty.CreateNavigationProperty(recycleBinType, navigationProperty));
                    }
                }
            }
        }

        /// <summary>
        /// Declares RunCrawler as an action bound to the tenant entity. It has no return value and
        /// one extra parameter, a collection of non-null strings.
        /// </summary>
        private void AddRunCrawler(EdmModel model, IEdmEntityType entityType)
        {
            var tenantRef = new EdmEntityTypeReference(entityType, false);

            // The arguments after the name are return type, bound flag and entity set path. A null
            // return type makes the action return nothing.
            var action = new EdmAction("cyverex.graph", "RunCrawler", null, true, null);
            // For a bound action the binding parameter must be added first, because OData treats
            // the first parameter as the binding target.
            action.AddParameter("bindingParameter", tenantRef);
            action.AddParameter("entities", EdmCoreModel.GetCollection(new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), false)));
            model.AddElement(action);
        }

        /// <summary>
        /// Adds three bound actions: undelete and getByIds on the recycle bin, and a second
        /// undelete bound to directoryObject. The two undelete actions share a name and differ in
        /// binding type, which OData allows for bound overloads. The directoryObject undelete takes
        /// no further parameters and returns a non-null directoryObject.
        /// </summary>
        private void AddUndelete(EdmModel model)
        {
            // directoryObject comes from the merged Graph types, so this must run after MergeTo.
            // The same reference serves as the optional parameter type, a binding type and a
            // return type.
            var directoryObject = new EdmEntityTypeReference(model.FindType("microsoft.graph.directoryObject") as EdmEntityType, false);
            var recycleBinType = new EdmEntityTypeReference(model.FindType("microsoft.graph.msGraphRecycleBin") as EdmEntityType, false);
            var stringReference = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), false);
            var stringNullableReference = new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String), true);
            var entity = new EdmEntityTypeReference(model.FindType("cyverex.graph.entity") as EdmEntityType, true);

            // Returns a nullable cyverex entity; id is required, while objectType may be null and
            // properties may be omitted.
            var action = new EdmAction("cyverex.graph", "undelete", entity, true, null);
            action.AddParameter("bindingParameter", recycleBinType);
            action.AddParameter("id", stringReference);
            action.AddParameter("objectType", stringNullableReference);
            action.AddOptionalParameter("properties", directoryObject);
            model.AddElement(action);

            // getByIds returns a collection whose elements are nullable entity references,
            // matching the single nullable result of undelete.
            action = new EdmAction("cyverex.graph", "getByIds", new EdmCollectionTypeReference(new EdmCollectionType(entity)), true, null);
            action.AddParameter("bindingParameter", recycleBinType);
            action.AddParameter("ids", EdmCoreModel.GetCollection(stringReference));
            action.AddParameter("objectType", stringNullableReference);
            model.AddElement(action);

            // Because it is bound to directoryObject, OData also lets this action be invoked on
            // any type derived from it.
            action = new EdmAction("cyverex.graph", "undelete", directoryObject, true, null);
            action.AddParameter("bindingParameter", directoryObject);
            model.AddElement(action);
        }

        /// <summary>
        /// Extends the Graph role-management types. Assignment and schedule-instance entities get
        /// soft-link properties and parent navigations. unifiedRoleDefinition gets denormalized
        /// assignment lists and navigations to eligible, active, legacy and plain assignments.
        /// </summary>
        private void AddRoleManagementSchema(EdmModel mainModel)
        {
            var roleAssignmentDetails = mainModel.GetComplexType("cyverex.graph.roleAssignmentDetails") as EdmComplexType;
            var roleDefinition = mainModel.GetEntityType("microsoft.graph.unifiedRoleDefinition") as EdmEntityType;
            var eligibilityInstance = mainModel.GetEntityType("microsoft.graph.unifiedRoleEligibilityScheduleInstance") as EdmEntityType;
            var eligibilityScheduleType = mainModel.GetEntityType("microsoft.graph.unifiedRoleEligibilitySchedule") as EdmEntityType;
            var eligibilityRequestType = mainModel.GetEntityType("microsoft.graph.unifiedRoleEligibilityScheduleRequest") as EdmEntityType;
            var assignmentInstance = mainModel.GetEntityType("microsoft.graph.unifiedRoleAssignmentScheduleInstance") as EdmEntityType;
            var assignmentScheduleType = mainModel.GetEntityType("microsoft.graph.unifiedRoleAssignmentSchedule") as EdmEntityType;
            var assignmentRequestType = mainModel.GetEntityType("microsoft.graph.unifiedRoleAssignmentScheduleRequest") as EdmEntityType;
            var assignmentType = mainModel.GetEntityType("microsoft.graph.unifiedRoleAssignment") as EdmEntityType;
            var directoryObjectType = mainModel.GetEntityType("microsoft.graph.directoryObject") as EdmEntityType;

            // roleAssignmentDetails reuses the exact scheduleInfo type of the eligibility request,
            // so the two stay identical if the Graph schema changes that type.
            var scheduleInfoType = eligibilityRequestType.FindProperty("scheduleInfo").Type;
            roleAssignmentDetails.AddStructuralProperty("scheduleInfo", scheduleInfoType);

            // One nullable soft-link reference is shared by all the structural va_ links below.
            var softLinkTypeRef = GetSoftLinkTypeRef(mainModel);

            assignmentType.AddStructuralProperty("va_principal", softLinkTypeRef);

            eligibilityInstance.AddStructuralProperty("va_roleDefinition", softLinkTypeRef);
            eligibilityInstance.AddStructuralProperty("va_principal", softLinkTypeRef);
            eligibilityInstance.AddStructuralProperty("va_directoryScope", softLinkTypeRef);
            // Zero-or-one navigations from an instance to a parent schedule and a parent request,
            // with no partner on the target.
            eligibilityInstance.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_parentSchedule", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.ZeroOrOne, Target = eligibilityScheduleType });
            eligibilityInstance.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_parentRequest", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.ZeroOrOne, Target = eligibilityRequestType });

            assignmentInstance.AddStructuralProperty("va_roleDefinition", softLinkTypeRef);
            assignmentInstance.AddStructuralProperty("va_principal", softLinkTypeRef);
            assignmentInstance.AddStructuralProperty("va_directoryScope", softLinkTypeRef);
            assignmentInstance.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_parentSchedule", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.ZeroOrOne, Target = assignmentScheduleType });
            assignmentInstance.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_parentRequest", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.ZeroOrOne, Target = assignmentRequestType });

            // Schedules get only the request link. Together with the instance links this gives
            // instance to schedule to request, plus a direct link from instance to request.
            eligibilityScheduleType.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_parentRequest", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.ZeroOrOne, Target = eligibilityRequestType });
            assignmentScheduleType.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_parentRequest", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.ZeroOrOne, Target = assignmentRequestType });

            // Both list properties share one collection reference whose elements are nullable
            // roleAssignmentDetails values.
            var denormalizedAssignments = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(roleAssignmentDetails, true)));
            roleDefinition.AddStructuralProperty("va_eligibleAssignmentsList", denormalizedAssignments);
            roleDefinition.AddStructuralProperty("va_activeAssignmentsList", denormalizedAssignments);
            roleDefinition.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_eligibleAssignments", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.Many, Target = eligibilityInstance });
            roleDefinition.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_activeAssignments", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.Many, Target = assignmentInstance });
            // Legacy assignments target plain directoryObject rather than a role assignment type.
            roleDefinition.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_legacyAssignments", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.Many, Target = directoryObjectType });
            roleDefinition.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_assignments", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.Many, Target = assignmentType });
        }

        /// <summary>
        /// Adds MFA and self-service password reset data to users: a status enum, a collection of
        /// authentication-method configs, several nullable booleans, the registered method names
        /// and a default method. The configs form a complex-type hierarchy mirroring
        /// microsoft.graph.authenticationMethod and its derived entities.
        /// </summary>
        private void AddMfaSchema(EdmModel mainModel)
        {
            var userType = mainModel.GetEntityType("microsoft.graph.user") as EdmEntityType;
            // Looked up by CLR type; this is the enum registered in RegisterTypes under the Graph
            // namespace.
            var strongAuthenticationStatusType = mainModel.GetEnumType<strongAuthenticationStatus>();

            // va_StrongAuthenticationStatus  user
            userType.AddStructuralProperty("va_strongAuthenticationStatus", new EdmEnumTypeReference(strongAuthenticationStatusType, true));

            // Create va_AuthenticationMethods (method complexType for each entityType inherits from authenticationMethod)
            var softLinkTypeRef = GetSoftLinkTypeRef(mainModel);
            // In the generated configs, many-valued navigations of a method type become this
            // collection, and single-valued ones become the plain soft link.
            var softCollectionLinkTypeRef = EdmCoreModel.GetCollection(softLinkTypeRef);

            var authMethodsBaseType = mainModel.GetEntityType("microsoft.graph.authenticationMethod") as EdmEntityType;
            var derivedAuthMethodTypes = mainModel.FindAllDerivedTypes(authMethodsBaseType!).OfType<IEdmEntityType>();

            var baseTypeString = EdmCoreModel.Instance.GetString(true);
            // The base config, named authenticationMethodConfig, is created before methodType and
            // methodDetails are added. Those two names are therefore not copied from the entity,
            // but every derived config sees them through its base.
            var complexBaseMethodType = CreateComplexType(authMethodsBaseType, null);
            complexBaseMethodType.AddStructuralProperty("methodType", baseTypeString);
            complexBaseMethodType.AddStructuralProperty("methodDetails", baseTypeString);
            // Each type returned as derived from authenticationMethod gets its own config, which
            // derives directly from the base config. ForEach enumerates the lazy sequence, so all
            // the configs are added to the model right here.
            derivedAuthMethodTypes.ForEach(method => CreateComplexType(method, complexBaseMethodType));

            // Collection of va_AuthenticationMethods
            var authMethodsCollectionType = new EdmCollectionTypeReference(
                new EdmCollectionType(new EdmComplexTypeReference(complexBaseMethodType, true))); //Configs are nullable

            // Elements are nullable references to the base config, so values of any derived config
            // type can appear in the collection.
            userType.AddStructuralProperty("va_authenticationMethods", authMethodsCollectionType);

            // Add custom SSPR & MFA properties
            var boolType = EdmCoreModel.Instance.GetBoolean(true);

            // va_IsSsprRegistered Boolean
            userType.AddStructuralProperty("va_isSsprRegistered", boolType);

            // va_IsSsprEnabled Boolean
            userType.AddStructuralProperty("va_isSsprEnabled", boolType);

            // va_IsSsprCapable Boolean
            userType.AddStructuralProperty("va_isSsprCapable", boolType);

            // va_IsMfaRegistered Boolean
            userType.AddStructuralProperty("va_isMfaRegistered", boolType);

            // va_IsMfaCapable Boolean
            userType.AddStructuralProperty("va_isMfaCapable", boolType);

            // va_IsPasswordlessCapable Boolean
            userType.AddStructuralProperty("va_isPasswordlessCapable", boolType);

            // va_RegisteredAuthMethods
            userType.AddStructuralProperty("va_registeredAuthMethods", EdmCoreModel.GetCollection(EdmCoreModel.Instance.GetString(false)));

            // va_DefaultMfaMethod
            userType.AddStructuralProperty("va_defaultMfaMethod", baseTypeString);

            // Local helper that turns an entity type into a complex type named after it with a
            // Config suffix in the Graph namespace. It adds the type to the main model at once,
            // before filling it. A property is copied only when the unextended Graph model
            // declares it on the same type, and never when the base config already has it, which
            // keeps inherited members from being declared twice.
            EdmComplexType CreateComplexType(IEdmEntityType sourceType, IEdmComplexType? baseType)
            {
                // When the type is absent from the Graph model, graphType is null and the filter
                // below lets every property through.
                var graphType = GetModel().FindType(sourceType.FullTypeName()) as IEdmEntityType;
                var complexType = new EdmComplexType("microsoft.graph", sourceType.Name + "Config", baseType, false);
                mainModel.AddElement(complexType);

                // Properties() includes inherited members, so for a derived method the base
                // entity's properties appear here and are then dropped by the base-config check.
                foreach (var property in sourceType.Properties())
                {
                    if (graphType != null && graphType.FindProperty(property.Name) == null)
                    {
                        continue;
                    }

                    // For the base config itself baseType is null, so this check skips nothing
                    // there.
                    if (baseType?.FindProperty(property.Name) != null)
                    {
                        continue;
                    }

                    // Structural properties keep their Graph type, while navigations become soft
                    // links instead of references to entities.
                    if (property is EdmStructuralProperty structuralProperty)
                    {
                        complexType.AddStructuralProperty(structuralProperty.Name, structuralProperty.Type);
                    }
                    else if (property is EdmNavigationProperty navigationProperty)
                    {
                        // Example: a Many-valued navigation becomes Collection(softLink); a
                        // ZeroOrOne or One navigation becomes a single nullable soft link.
                        if (navigationProperty.TargetMultiplicity() == EdmMultiplicity.Many)
                        {
                            complexType.AddStructuralProperty(property.Name, softCollectionLinkTypeRef);
                        }
                        else
                        {
                            complexType.AddStructuralProperty(property.Name, softLinkTypeRef);
                        }
                    }
                }

                return complexType;
            }
        }

        /// <summary>
        /// Adds a collection of nullable appRoleAssignmentDetails values to users, groups and
        /// service principals, all sharing one reference. appRoleAssignment gets two soft links and
        /// three nullable strings describing the role.
        /// </summary>
        private void AddAppRolesSchema(EdmModel mainModel)
        {
            var userType = mainModel.GetEntityType("microsoft.graph.user") as EdmEntityType;
            var groupType = mainModel.GetEntityType("microsoft.graph.group") as EdmEntityType;
            var servicePrincipalType = mainModel.GetEntityType("microsoft.graph.servicePrincipal") as EdmEntityType;

            var assignmentDetailsCollection = EdmCoreModel.GetCollection(new EdmComplexTypeReference(
                mainModel.GetComplexType($"cyverex.graph.{nameof(appRoleAssignmentDetails)}"), true));

            userType.AddStructuralProperty("va_appRoleAssignments", assignmentDetailsCollection);
            groupType.AddStructuralProperty("va_appRoleAssignments", assignmentDetailsCollection);
            servicePrincipalType.AddStructuralProperty("va_appRoleAssignments", assignmentDetailsCollection);

            var appRoleAssignmentType = mainModel.GetEntityType("microsoft.graph.appRoleAssignment") as EdmEntityType;

            AddSoftLink(mainModel, appRoleAssignmentType, "va_resource");
            AddSoftLink(mainModel, appRoleAssignmentType, "va_principal");

            appRoleAssignmentType.AddStructuralProperty("va_appRoleName", EdmCoreModel.Instance.GetString(true));
            appRoleAssignmentType.AddStructuralProperty("va_appRoleDescription", EdmCoreModel.Instance.GetString(true));
            appRoleAssignmentType.AddStructuralProperty("va_appRoleClaim", EdmCoreModel.Instance.GetString(true));
        }

        /// <summary>
        /// Flattens the nested Graph conditional-access policy onto the policy entity as va_
        /// properties. Most of them reuse the type of an existing Graph property on the conditions,
        /// platforms, grant-controls or session-controls types, so they follow whatever the copied
        /// schema declares. The rest use the complex and enum types registered in RegisterTypes.
        /// </summary>
        private void AddCapSchema(EdmModel mainModel)
        {
            var cap = mainModel.GetEntityType("microsoft.graph.conditionalAccessPolicy") as EdmEntityType;

            // application
            var applicationCollection = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(
                mainModel.GetComplexType($"microsoft.graph.{nameof(conditionalAccessApplication)}"), true)));
            cap.AddStructuralProperty("va_includedCloudApps", applicationCollection);
            cap.AddStructuralProperty("va_excludedCloudApps", applicationCollection);

            // user actions
            var userActionsCollection = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(
                mainModel.GetComplexType($"microsoft.graph.{nameof(conditionalAccessUserAction)}"), true)));
            cap.AddStructuralProperty("va_includedUserActions", userActionsCollection);

            // conditional access policy's entities
            var entitiesCollection = EdmCoreModel.GetCollection(new EdmComplexTypeReference(
                mainModel.GetComplexType($"microsoft.graph.{nameof(conditionalAccessEntityLink)}"), true));

            // All thirteen names share one collection type of conditionalAccessEntityLink values.
            // Included and excluded lists of users, groups, roles, principals and locations
            // therefore have the same shape.
            foreach (string property in new[]
                     {
                         "va_includedAuthenticationContexts",
                         "va_includedUsers", "va_excludedUsers",
                         "va_includedGroups", "va_excludedGroups",
                         "va_includedRoles", "va_excludedRoles",
                         "va_includedServicePrincipals", "va_excludedServicePrincipals",
                         "va_includedLocations", "va_excludedLocations",
                         "va_grantCustomControls", "va_grantControlsTermsOfUse"
                     })
            {
                cap.AddStructuralProperty(property, entitiesCollection);
            }

            // authentication context complex
            var authStrengthComplex = mainModel.GetComplexType($"microsoft.graph.{nameof(conditionalAccessAuthStrength)}");
            cap.AddStructuralProperty("va_authenticationStrength",
                new EdmComplexTypeReference(authStrengthComplex, true));

            var conditionsComplex = mainModel.GetComplexType("microsoft.graph.conditionalAccessConditionSet");
            var clientAppTypesProperty = conditionsComplex.FindProperty("clientAppTypes");
            // clientAppTypes is the only conditions property checked for presence. When the
            // conditions type lacks it, va_clientApps is not added.
            if (clientAppTypesProperty is not null)
            {
                cap.AddStructuralProperty("va_clientApps", clientAppTypesProperty.Type);
            }

            // device state
            var deviceStatesCollection = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(
                    mainModel.GetComplexType($"microsoft.graph.{nameof(conditionalAccessDeviceState)}"), true)));
            cap.AddStructuralProperty("va_excludedDeviceStates", deviceStatesCollection);
            cap.AddStructuralProperty("va_includedDevicesStates", deviceStatesCollection);

            // device filters
            var deviceFilterType = new EdmComplexTypeReference(
                        mainModel.GetComplexType("microsoft.graph.conditionalAccessFilter"), true);
            cap.AddStructuralProperty("va_deviceFilter", deviceFilterType);

            // user risk level
            var signInRisksProperty = conditionsComplex.FindProperty("signInRiskLevels");
            // The risk-level properties copy their types unchanged from the conditions set.
            cap.AddStructuralProperty("va_signInRiskLevels", signInRisksProperty.Type);

            var userRisksProperty = conditionsComplex.FindProperty("userRiskLevels");
            cap.AddStructuralProperty("va_userRiskLevels", userRisksProperty.Type);

            // platforms
            var platformsComplex = mainModel.GetComplexType("microsoft.graph.conditionalAccessPlatforms");
            // Included and excluded platforms come from the platforms complex type, not from the
            // conditions set.
            var includedPlatformsProperty = platformsComplex.FindProperty("includePlatforms");
            cap.AddStructuralProperty("va_includedDevicePlatforms", includedPlatformsProperty.Type);

            var excludedPlatformsProperty = platformsComplex.FindProperty("excludePlatforms");
            cap.AddStructuralProperty("va_excludedDevicePlatforms", excludedPlatformsProperty.Type);

            // grant control type (aka: builtInControls)
            var grantControlsComplex = mainModel.GetComplexType("microsoft.graph.conditionalAccessGrantControls");
            var grantControlsProperty = grantControlsComplex.FindProperty("builtInControls");
            cap.AddStructuralProperty("va_grantBuiltInControls", grantControlsProperty.Type);

            // grant control expression
            var grantControlEnum = mainModel.FindType($"microsoft.graph.{nameof(grantControlsRelationship)}") as IEdmEnumType;

            cap.AddStructuralProperty("va_grantControlsRelationship", new EdmEnumTypeReference(grantControlEnum, true));

            // session controls
            var sessionControlsComplex = mainModel.GetComplexType("microsoft.graph.conditionalAccessSessionControls");
            // Each session-control property is copied with its Graph type under a va_ name. The
            // names do not always match: cloudAppSecurity, for example, becomes
            // va_sessionConditionalAccessAppControl.
            var sessionAppEnforcedRestrictionsProperty = sessionControlsComplex.FindProperty("applicationEnforcedRestrictions");
            cap.AddStructuralProperty("va_sessionAppEnforcedRestrictions", sessionAppEnforcedRestrictionsProperty.Type);

            var sessionAppControlProperty = sessionControlsComplex.FindProperty("cloudAppSecurity");
            cap.AddStructuralProperty("va_sessionConditionalAccessAppControl", sessionAppControlProperty.Type);

            var sessionSignInFrequencyProperty = sessionControlsComplex.FindProperty("signInFrequency");
            cap.AddStructuralProperty("va_sessionSignInFrequency", sessionSignInFrequencyProperty.Type);

            var sessionPersistentBrowserProperty = sessionControlsComplex.FindProperty("persistentBrowser");
            cap.AddStructuralProperty("va_persistentBrowserSession", sessionPersistentBrowserProperty.Type);

            var sessionDisableResilienceDefaultsProperty = sessionControlsComplex.FindProperty("disableResilienceDefaults");
            cap.AddStructuralProperty("va_sessionDisableResilienceDefaults", sessionDisableResilienceDefaultsProperty.Type);

            var sessionContinuousAccessEvaluationProperty = sessionControlsComplex.FindProperty("continuousAccessEvaluation");
            cap.AddStructuralProperty("va_sessionContinuousAccessEvaluation", sessionContinuousAccessEvaluationProperty.Type);

            // guest infos
            var guestOrExternalUserType = new EdmEnumTypeReference(mainModel.FindType("microsoft.graph.conditionalAccessGuestOrExternalUserTypes") as IEdmEnumType, true);
            cap.AddStructuralProperty("va_includedGuestsOrExternalUsers", guestOrExternalUserType);
            cap.AddStructuralProperty("va_excludedGuestsOrExternalUsers", guestOrExternalUserType);

            var externalTenantsCollection = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(
                    mainModel.GetComplexType($"microsoft.graph.{nameof(conditionalAccessExternalTenant)}"), true)));

            cap.AddStructuralProperty("va_includedExternalUserTenants", externalTenantsCollection);
            cap.AddStructuralProperty("va_excludedExternalUserTenants", externalTenantsCollection);
        }

        /// <summary>
        /// Adds custom collection and primitive properties to service principals and applications,
        /// each only when no property of that name is already declared. It then adds a many-valued
        /// navigation from service principal to permissionGrantEntity.
        /// </summary>
        private void AddPermissionGrantsSchema(EdmModel mainModel)
        {
            var servicePrincipalType = mainModel.GetEntityType("microsoft.graph.servicePrincipal") as EdmEntityType;
            AddCustomCollectionProperty(mainModel, servicePrincipalType, "va_permissionGrants", "permissionGrant");
            var applicationType = mainModel.GetEntityType("microsoft.graph.application") as EdmEntityType;
            AddCustomCollectionProperty(mainModel, applicationType, "va_requiredResourceAccess", "resourceAccess");
            // permissionScope is looked up in microsoft.graph; the other collection types default
            // to cyverex.graph.
            AddCustomCollectionProperty(mainModel, applicationType, "va_oauth2PermissionScopes", "permissionScope", "microsoft.graph");
            AddCustomCollectionProperty(mainModel, applicationType, "va_knownClientApplications", "softLink");
            AddCustomCollectionProperty(mainModel, applicationType, "va_preAuthorizedApplications", "preAuthorizedApplication");
            // These two go through AddCustomProperty, so an existing property of the same name
            // keeps the type it already has.
            AddCustomProperty(applicationType, "va_acceptMappedClaims", EdmCoreModel.Instance.GetBoolean(true));
            AddCustomProperty(applicationType, "va_requestedAccessTokenVersion", EdmCoreModel.Instance.GetInt32(true));

            // The entity is resolved through nameof, so renaming the CLR class changes the
            // looked-up name in step with its registration.
            var permissionGrantType = mainModel.GetEntityType($"cyverex.graph.{nameof(permissionGrantEntity)}") as EdmEntityType;
            servicePrincipalType.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "va_permissionGrantsNavigation", ContainsTarget = false, TargetMultiplicity = EdmMultiplicity.Many, Target = permissionGrantType });
        }

        /// <summary>
        /// Adds a structural property only when FindProperty returns nothing, so repeated calls, or
        /// a Graph property of that name, leave the type untouched. FindProperty also sees
        /// inherited properties, so a property of that name on a base type blocks the addition too.
        /// </summary>
        private void AddCustomProperty(EdmEntityType entityType, string propertyName, IEdmPrimitiveTypeReference primitiveTypeReference)
        {
            if (entityType.FindProperty(propertyName) is null)
            {
                entityType.AddStructuralProperty(propertyName, primitiveTypeReference);
            }
        }

        /// <summary>
        /// Like AddCustomProperty, but builds a collection of nullable complex values of the type
        /// named ns.typeName. Example: typeName permissionScope with ns microsoft.graph resolves
        /// microsoft.graph.permissionScope; without ns the custom namespace is used.
        /// </summary>
        private void AddCustomCollectionProperty(EdmModel model, EdmEntityType entityType, string propertyName, string typeName, string ns = "cyverex.graph")
        {
            if (entityType.FindProperty(propertyName) is null)
            {
                var collection = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(model.FindType($"{ns}.{typeName}") as IEdmComplexType, true)));
                entityType.AddStructuralProperty(propertyName, collection);
            }
        }

        /// <summary>
        /// Gives every entity type that itself declares onPremisesSyncEnabled a nullable syncStatus
        /// enum property annotated as computed. It then adds a contained azureRoleAssignments
        /// collection to users and groups.
        /// </summary>
        private void AddCustomProperties(EdmModel model, IAnnotationCollector annotationCollector)
        {
            // DeclaredProperties ignores inherited members, so only the declaring type gets
            // syncStatus. Its subtypes see the property through inheritance.
            EdmEntityType[] entityTypes = model.SchemaElements.OfType<EdmEntityType>()
                .Where(item => item.DeclaredProperties.Any(prop => prop.Name == "onPremisesSyncEnabled"))
                .ToArray();
            var syncStatusAttribute = annotationCollector.GetTerm(ShortTerms.Computed);
            var syncStatus = model.FindType("cyverex.graph.syncStatus") as IEdmEnumType;

            foreach (EdmEntityType entityType in entityTypes)
            {
                // AddStructuralProperty returns the new property, which becomes the annotation
                // target with the computed term set to true.
                var attributeAnnotation = new EdmVocabularyAnnotation(
                    entityType.AddStructuralProperty("syncStatus",
                        new EdmEnumTypeReference(syncStatus, true)),
                    syncStatusAttribute,
                    new EdmBooleanConstant(true));

                annotationCollector.AddAnnotation(attributeAnnotation, "Core", 4000);
            }

            // Add user.azureRoleAssignments navigation
            var userType = model.FindType("microsoft.graph.user") as EdmEntityType;
            var groupType = model.FindType("microsoft.graph.group") as EdmEntityType;
            // One property description is reused for both types, and CreateNavigationProperty
            // builds a separate navigation for each declaring type. ContainsTarget is true, so the
            // assignments are held within the user or group instead of being referenced from a
            // set.
            var navigationProperty = new EdmNavigationPropertyInfo
            {
                Name = "azureRoleAssignments",
                ContainsTarget = true,
                TargetMultiplicity = EdmMultiplicity.Many,
                Target = model.FindType("cyverex.azureRM.azureRoleAssignment") as EdmEntityType
            };
            userType!.AddProperty(EdmNavigationProperty.CreateNavigationProperty(userType, navigationProperty));
            groupType!.AddProperty(EdmNavigationProperty.CreateNavigationProperty(groupType, navigationProperty));
        }

        /// <summary>
        /// Adds displayName to the Graph license and plan complex types. It then adds collections
        /// with non-null elements of the two MS365 complex types to users and groups, reusing the
        /// same complex types for both entities.
        /// </summary>
        private void AddLicenseDisplayNameProperties(EdmModel model)
        {
            (model.GetComplexType("microsoft.graph.assignedLicense") as EdmComplexType)!
                .AddStructuralProperty("displayName", EdmPrimitiveTypeKind.String);
            (model.GetComplexType("microsoft.graph.assignedPlan") as EdmComplexType)!
                .AddStructuralProperty("displayName", EdmPrimitiveTypeKind.String);

            // Add user.MS365AppAssignment (display license names)
            var userType = model.GetEntityType("microsoft.graph.user") as EdmEntityType;
            var assignedMS365App = model.FindType("cyverex.graph.assignedMS365App") as IEdmComplexType;
            userType!.AddStructuralProperty("assignedMS365Apps",
                new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(assignedMS365App, false))));

            var assignedMS365License = model.FindType("cyverex.graph.assignedMS365License") as IEdmComplexType;
            userType.AddStructuralProperty("assignedMS365Licenses",
                new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(assignedMS365License, false))));

            // Add group.MS365AppAssignment (display license names)
            var groupType = model.GetEntityType("microsoft.graph.group") as EdmEntityType;
            groupType!.AddStructuralProperty("assignedMS365Apps",
                new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(assignedMS365App, false))));
            groupType.AddStructuralProperty("assignedMS365Licenses",
                new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(assignedMS365License, false))));
        }

        /// <summary>
        /// Adds a name string to domain and a va_federationConfiguration collection whose element
        /// type is built from microsoft.graph.internalDomainFederation.
        /// </summary>
        private void AddDomainSchema(EdmModel model)
        {
            var entityType = model.GetEntityType("microsoft.graph.domain") as EdmEntityType;
            model.GetEntityType("cyverex.graph.entity");
            entityType!.AddStructuralProperty("name", EdmPrimitiveTypeKind.String);

            //domainFedConfig
            var properties = graphSchema.GetModel().GetEntityType("microsoft.graph.internalDomainFederation")
                .StructuralProperties().Select(c => c.Name).ToHashSet();
            // Properties are taken from the merged model but kept only when the raw Graph model
            // declares the same name, so properties present only in the merged model drop out.
            var federationConfigProperties = model.GetEntityType("microsoft.graph.internalDomainFederation").StructuralProperties();

            // Split and Last reduce the full name to domainFederationConfig, which AddComplexType
            // creates in the Graph namespace.
            var complexFederationConfigType = model.AddComplexType("microsoft.graph", "microsoft.graph.domainFederationConfig".Split(".").Last());

            foreach (var prop in federationConfigProperties)
            {
                if (properties.Contains(prop.Name))
                {
                    // Each kept property keeps the type it has in the merged model.
                    complexFederationConfigType.AddStructuralProperty(prop.Name, prop.Type);
                }
            }

            var domainFedConfigCollection = new EdmCollectionTypeReference(new EdmCollectionType(
                 new EdmComplexTypeReference(complexFederationConfigType, true)));
            entityType.AddStructuralProperty("va_federationConfiguration", domainFedConfigCollection);
        }

        /// <summary>
        /// Adds a nullable soft-link property of the given name to any structured type.
        /// </summary>
        private void AddSoftLink(EdmModel model, EdmStructuredType type, string property)
        {
            type.AddStructuralProperty(property, GetSoftLinkTypeRef(model));
        }

        /// <summary>
        /// Every soft link property is a nullable reference to cyverex.graph.softLink.
        /// </summary>
        private EdmComplexTypeReference GetSoftLinkTypeRef(EdmModel model)
        {
            return GetComplexTypeRef(model, "cyverex.graph.softLink");
        }

        /// <summary>
        /// Resolves a complex type by full name and wraps it as a nullable reference.
        /// </summary>
        private EdmComplexTypeReference GetComplexTypeRef(EdmModel model, string typeName)
        {
            return new EdmComplexTypeReference(model.GetComplexType(typeName), true);
        }
    }
}
