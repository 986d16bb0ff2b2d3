/*
 * Extends an OData EDM model with Exchange types. RegisterTypes declares the root entity and two
 * permission complex types under "microsoft.exo". OnPostBuild then reads Exchange metadata into
 * the model, initialises the native schema from that same reader, marks read-only properties, and
 * adds permission collections, bound actions, navigation links and recycle-bin sets. The order in
 * OnPostBuild matters: the reader must have loaded the metadata before nativeschema.Init and
 * ConvertAnnotations use it, and the mailbox, casMailbox and recipient types looked up by later
 * steps come from that metadata.
 */
using EnsureThat;
using log4net;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Office365.Exchange;

internal sealed class ExchangeSchemaBuilder : ISchemaBuilder
{
    private readonly ILog logger;
    private readonly ISchemaReader reader;
    private readonly IExchangeSchema nativeschema;

    /// <summary>
    /// Only logger is null-checked; nativeschema and reader are stored as given and first used in
    /// OnPostBuild.
    /// </summary>
    public ExchangeSchemaBuilder(ILog logger, IExchangeSchema nativeschema, ISchemaReader reader)
    {
        EnsureArg.IsNotNull(logger, nameof(logger));
        this.logger = logger;
        this.nativeschema = nativeschema;
        this.reader = reader;
    }

    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        modelBuilder.AddEntity<exchangeRoot>("microsoft.exo");
        modelBuilder.AddComplexType<mailboxPermissionEntry>("microsoft.exo");
        modelBuilder.AddComplexType<exchangePermissionEntry>("microsoft.exo");
    }

    public void OnPostBuild(EdmModel mainModel, IAnnotationCollector annotationCollector)
    {
        // The "as" cast yields null if the found type is not an EdmEntityType, and that null would
        // be handed to reader.Read.
        var entityType = mainModel.FindType("microsoft.exo.exchangeRoot") as EdmEntityType;

        // Read from Exchange metadata
        reader.Read("exchange_metadata.xml", "microsoft.exo", mainModel, entityType);
        // Init runs after Read so it sees the types and read-only lists the reader has just
        // loaded.
        nativeschema.Init(reader);
        ConvertAnnotations(mainModel, reader, annotationCollector);
        CreateComplexProps(mainModel);
        CreateNavigationProps(mainModel);
        CreateActions(mainModel);

        // Copy mailbox properties from native schema to Exchange compatible mailbox entity
        CopyMailboxProps(mainModel, nativeschema.MappedCasProps);
        CopyMailboxProps(mainModel, nativeschema.MappedRcptProps);
        CopyMailboxProps(mainModel, nativeschema.MappedPlaceProps);
        CopyMailboxProps(mainModel, nativeschema.MappedCalendarProps);
    }

    /// <summary>
    /// Converts readonly properties to Graph schema.
    /// </summary>
    private void ConvertAnnotations(EdmModel mainModel, ISchemaReader schemaReader,
        IAnnotationCollector annotationCollector)
    {
        var mailBoxType = mainModel.GetEntityType("microsoft.exo.mailbox") as EdmEntityType;
        var readOnlyTerm = annotationCollector.GetTerm(ShortTerms.System);
        // These three mailbox properties are excluded from read-only marking, compared
        // case-insensitively, so "UMEnabled" is also excluded.
        var prevAnnotations = new HashSet<string>(
            new[] {"recipientTypeDetails", "uMEnabled", "extensions"},
            StringComparer.OrdinalIgnoreCase
        );

        foreach (var entry in schemaReader.ReadonlyProps)
        {
            IEnumerable<string> prev = null;
            // This is a reference comparison, so only the mailbox entry uses the exclusion set.
            // For other types prev stays null, and the null-conditional check evaluates to false,
            // which excludes nothing.
            if (entry.Key == mailBoxType)
            {
                prev = prevAnnotations;
            }

            foreach (string propname in entry.Value)
            {
                if (prev?.Contains(propname) == true)
                {
                    continue;
                }

                // Names listed by the reader but absent from the type are skipped silently.
                IEdmProperty prop = entry.Key.FindProperty(propname);
                if (prop == null)
                {
                    continue;
                }

                string definingType = null;

                // For an inherited property, the derived type's full name is passed as the
                // annotation qualifier, which keeps one annotation per derived type apart.
                // Declared properties get no qualifier.
                if (prop.DeclaringType != entry.Key)
                {
                    definingType = entry.Key.FullTypeName();
                }

                var readOnlyAnnotation = new EdmVocabularyAnnotation(prop, readOnlyTerm, definingType,
                    new EdmBooleanConstant(true));

                annotationCollector.AddAnnotation(readOnlyAnnotation, "EXO", 1000);
            }
        }
    }

    private void CreateNavigationProps(EdmModel mainModel)
    {
        var userType = mainModel.GetEntityType("microsoft.graph.user") as EdmEntityType;
        var mainboxType = mainModel.GetEntityType("microsoft.exo.mailbox") as EdmEntityType;
        var cassMailboxType = mainModel.GetEntityType("microsoft.exo.casMailbox") as EdmEntityType;
        var rootType = mainModel.FindType("microsoft.exo.exchangeRoot") as EdmEntityType;
        var graphBinRoot = mainModel.FindType("microsoft.graph.msGraphRecycleBin") as EdmEntityType;

        // Gives the recycle bin a collection named like the root's navigation to mailboxes. If the
        // root has no such navigation, this step is skipped with a warning.
        RegisterRecycleBinType(rootType, graphBinRoot, mainboxType);

        var recipType = mainModel.GetEntityType("microsoft.exo.recipient") as EdmEntityType;
        RegisterRecycleBinType(rootType, graphBinRoot, recipType);

        // ContainsTarget is false, so these are references to entities held elsewhere. The same
        // info object is applied to two types, and each call creates a separate property on each
        // type.
        var navprop = new EdmNavigationPropertyInfo
        {
            Name = "user",
            ContainsTarget = false,
            TargetMultiplicity = EdmMultiplicity.ZeroOrOne,
            Target = userType
        };

        mainboxType.AddUnidirectionalNavigation(navprop);
        cassMailboxType.AddUnidirectionalNavigation(navprop);

        navprop = new EdmNavigationPropertyInfo
        {
            Name = "casMailbox",
            ContainsTarget = false,
            TargetMultiplicity = EdmMultiplicity.ZeroOrOne,
            Target = cassMailboxType
        };

        mainboxType.AddUnidirectionalNavigation(navprop);
        userType.AddUnidirectionalNavigation(navprop);

        navprop = new EdmNavigationPropertyInfo
        {
            Name = "mailbox",
            ContainsTarget = false,
            TargetMultiplicity = EdmMultiplicity.ZeroOrOne,
            Target = mainboxType
        };

        userType.AddUnidirectionalNavigation(navprop);
        cassMailboxType.AddUnidirectionalNavigation(navprop);
    }

    private void CopyMailboxProps(EdmModel mainModel, IEnumerable<IEdmProperty> sourceProps)
    {
        var mailBoxType = mainModel.GetEntityType("microsoft.exo.mailbox") as EdmEntityType;
        foreach (var prop in sourceProps)
        {
            // FindProperty also searches base types, so an inherited property of the same name
            // blocks the copy too.
            if (mailBoxType.FindProperty(prop.Name) == null)
            {
                mailBoxType.AddStructuralProperty(prop.Name, prop.Type);
            }
        }
    }

    private void CreateComplexProps(EdmModel mainModel)
    {
        var mbxtype = mainModel.GetEntityType("microsoft.exo.mailbox") as EdmEntityType;
        // Element references are nullable (true), so these collections may hold null entries.
        var colPermissionEntry =
            new EdmCollectionTypeReference(new EdmCollectionType(
                new EdmComplexTypeReference(
                    mainModel.GetComplexType("microsoft.exo.mailboxPermissionEntry"), true)));

        var colExchPermissionEntry =
            new EdmCollectionTypeReference(new EdmCollectionType(
                new EdmComplexTypeReference(
                    mainModel.GetComplexType("microsoft.exo.exchangePermissionEntry"), true)));

        mbxtype.AddStructuralProperty("fullAccessPermissions", colExchPermissionEntry);
        mbxtype.AddStructuralProperty("sendAsPermissions", colExchPermissionEntry);
        mbxtype.AddStructuralProperty("sendOnBehalfPermissions", colExchPermissionEntry);
        mbxtype.AddStructuralProperty("otherMailboxPermissions", colPermissionEntry);
    }

    private void CreateActions(EdmModel mainModel)
    {
        // The false argument makes the mailbox reference non-nullable, and it is reused for
        // binding, return type and parameter.
        var entityTypeRef = new EdmEntityTypeReference(
            mainModel.GetEntityType("microsoft.exo.mailbox") as
                EdmEntityType,
            false
        );

        // Bound action in the "cyverex.graph" namespace whose binding parameter and return type
        // are both a non-nullable mailbox.
        var action = new EdmAction(
            "cyverex.graph", "undelete", entityTypeRef,
            true, null
        );
        // The binding parameter is added before any other, since a bound action binds through its
        // first parameter.
        action.AddParameter("bindingParameter", entityTypeRef);
        mainModel.AddElement(action);

        var stringRef = new EdmPrimitiveTypeReference(
            EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.String),
            false);

        action = new EdmAction(
            "cyverex.graph", "activateMailbox", entityTypeRef,
            true, null
        );
        action.AddParameter("bindingParameter", entityTypeRef);
        // Three non-nullable strings follow the binding parameter, and the action returns the
        // mailbox.
        action.AddParameter("exchangeId", stringRef);
        action.AddParameter("userPrincipalName", stringRef);
        action.AddParameter("name", stringRef);
        mainModel.AddElement(action);
    }

    private void RegisterRecycleBinType(EdmEntityType root, EdmEntityType recycleBinType,
        EdmEntityType binInnerType)
    {
        // AsElementType unwraps a collection, so a root navigation typed Collection(mailbox)
        // matches mailbox. The first match is the one used.
        var prop = root.NavigationProperties().FirstOrDefault(p =>
            p.Type.Definition.AsElementType() == binInnerType
        );

        if (prop == null)
        {
            logger.Warn($"Unable to find an entityset. Type: {binInnerType.FullName}");
            return;
        }

        // The bin's navigation reuses the root property's name, and its multiplicity Many makes it
        // a set.
        var navprop = new EdmNavigationPropertyInfo
        {
            Name = prop.Name,
            ContainsTarget = false,
            TargetMultiplicity = EdmMultiplicity.Many,
            Target = binInnerType
        };

        // AddProperty below is what attaches it, so the bin gains one navigation per registered
        // inner type.
        var res =
            EdmNavigationProperty.CreateNavigationProperty(recycleBinType, navprop);

        recycleBinType.AddProperty(res);
    }
}
