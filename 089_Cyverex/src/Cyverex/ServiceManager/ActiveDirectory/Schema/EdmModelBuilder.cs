/*
 * Builds OData EDM entity types for Active Directory classes and registers them, with their
 * vocabulary annotations, in a schema service. Build walks the class tree depth-first, starting
 * from classes that are their own superclass. For each class it reuses or creates an entity type,
 * fills it with attributes from the class and the auxiliary classes it reaches, and adds fixed
 * synthetic properties to certain types. Annotations (required, ANR, computed, system, display
 * names, link relations) collect in one shared list while the walk runs. Link annotations are
 * built only after the whole walk, because their targets are looked up across every type built.
 * Merge then pushes the types to the schema service and the annotations to the collector.
 */
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using System.Text;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Ensure.That;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal sealed class EdmModelBuilder
    {
        private readonly ILog logger;
        private readonly AdSchema schema;
        /// <summary>
        /// Built types keyed by "microsoft.ad." plus the class's LDAP display name, compared
        /// case-insensitively; BuildLinkAnnotations and DumpInconsistances also read this map.
        /// </summary>
        private readonly Dictionary<string, EdmStructuredType> structuredTypes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches terms from the annotation collector, so each term name is fetched only once per
        /// builder.
        /// </summary>
        private readonly Dictionary<string, IEdmTerm> terms = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each entity type, the link attributes it declares: a flag set by CollectLinkDetails,
        /// the attribute name, and the linked attribute's name; BuildLinkAnnotations reads this.
        /// </summary>
        private readonly Dictionary<EdmEntityType, List<(bool replicated, string property, string target)>> links = new();
        /// <summary>
        /// Every annotation made during the build; BuildSpecifierAnnotations also searches it to
        /// avoid duplicate display-name annotations.
        /// </summary>
        private readonly List<IEdmVocabularyAnnotation> annotations = new();
        private readonly ISchemaService schemaService;
        private readonly IPropertyConverter propertyConverter;
        /// <summary>
        /// Root of the walk, base type of "top" properties, and target of every navigation property
        /// and DN-link type reference.
        /// </summary>
        private readonly IEdmEntityType dirObjectType;
        private readonly IEdmEntityType userObjectType;
        private readonly IEdmEntityType groupObjectType;
        /// <summary>
        /// Complex type used for DNWithBinary and DNWithString attributes.
        /// </summary>
        private readonly IEdmComplexType compoundLinkType;
        private readonly IAnnotationCollector annotationCollector;

        /// <summary>
        /// logger, schema and propertyConverter are checked; schemaService is dereferenced here to
        /// resolve four well-known types, so a null one throws before any build, and
        /// annotationCollector is only stored for later use.
        /// </summary>
        internal EdmModelBuilder(ILog logger, AdSchema schema, IPropertyConverter propertyConverter, IAnnotationCollector annotationCollector, ISchemaService schemaService)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));
            EnsureArg.IsNotNull(schema, nameof(schema));
            EnsureArg.IsNotNull(propertyConverter, nameof(propertyConverter));

            this.logger = logger;
            this.schema = schema;
            this.propertyConverter = propertyConverter;
            this.schemaService = schemaService;
            this.annotationCollector = annotationCollector;
            this.compoundLinkType = schemaService.GetStructuredType<IEdmComplexType>("microsoft.ad.compoundLink");
            this.dirObjectType = schemaService.GetStructuredType<IEdmEntityType>("microsoft.ad.directoryObject");
            this.userObjectType = schemaService.GetStructuredType<IEdmEntityType>("microsoft.ad.user");
            this.groupObjectType = schemaService.GetStructuredType<IEdmEntityType>("microsoft.ad.group");
        }

        /// <summary>
        /// Order matters: the walk fills structuredTypes and links, BuildLinkAnnotations needs the
        /// full set of types to find link targets, and Merge must come last so it publishes
        /// everything.
        /// </summary>
        internal void Build()
        {
            this.structuredTypes.Clear();
            this.BuildEntityTypesRecursive(null, this.dirObjectType);
            this.BuildLinkAnnotations();
            this.DumpInconsistances();
            this.Merge();
        }

        /// <summary>
        /// Adds all built types first, then passes each collected annotation with the fixed
        /// arguments "AD" and 1000.
        /// </summary>
        internal void Merge()
        {
            this.schemaService.AddTypes(this.structuredTypes.Values);

            foreach (var annotation in this.annotations)
            {
                this.annotationCollector.AddAnnotation(annotation, "AD", 1000);
            }
        }

        /// <summary>
        /// Prefixes the class name with the "microsoft.ad." namespace used by every type built
        /// here, then passes the whole name to AdSchemaExtensions.EscapeLdapName.
        /// </summary>
        internal static string GetODataTypeByAd(string objectClass)
        {
            return AdSchemaExtensions.EscapeLdapName("microsoft.ad." + objectClass);
        }

        /// <summary>
        /// With a null baseClass this visits root classes and derives them from baseEntityType;
        /// each child is then visited with its parent's type as base, so the EDM hierarchy follows
        /// the AD superclass chain.
        /// </summary>
        private void BuildEntityTypesRecursive(AdSchemaClass baseClass, IEdmEntityType baseEntityType)
        {
            foreach (var adClass in this.GetInheritors(baseClass))
            {
                var searchTerm = "microsoft.ad." + adClass.LdapDisplayName;

                // A type already known to the schema service is reused, so its existing properties
                // remain; otherwise a new type is made in "microsoft.ad", abstract only for
                // abstract AD classes.
                var edmType = this.schemaService.GetStructuredType<EdmEntityType>(searchTerm) ?? new EdmEntityType("microsoft.ad", adClass.LdapDisplayName, baseEntityType, adClass.Type == SchemaClassType.Abstract, false, false);

                // A duplicate name skips the class and its whole subtree, since the recursive call
                // below is not reached.
                if (!this.structuredTypes.TryAdd(searchTerm, edmType))
                {
                    this.logger.Info("Type " + searchTerm + " is already defined");

                    continue;
                }

                this.BuildClassAnnotations(adClass, edmType);

                //quick fix for base type override
                var baseType = baseEntityType != null && adClass.LdapDisplayName == "top" ? (EdmEntityType)baseEntityType : edmType;
                // For "top" reached with a base type (the root call passes directoryObject), the
                // attributes and custom properties go onto that base type rather than onto top's
                // own type; all other classes fill their own type.
                this.BuildProperties(adClass, baseType, this.dirObjectType);
                this.AddCustomAttributes(baseType);

                // Children derive from edmType, not baseType, so the type hierarchy is kept even
                // when properties were put on the base.
                this.BuildEntityTypesRecursive(adClass, edmType);
            }
        }

        /// <summary>
        /// Only abstract, structural and Type88 classes are walked, so auxiliary classes never get
        /// their own types.
        /// </summary>
        private IEnumerable<AdSchemaClass> GetInheritors(AdSchemaClass parent)
        {
            if (parent != null)
            {
                // With a parent, returns that class's direct subclasses among the walked kinds.
                return this.schema.Classes.Where(a =>
                {
                    if ((a.Type == SchemaClassType.Abstract || a.Type == SchemaClassType.Structural || a.Type == SchemaClassType.Type88) && a.SubClassOf == parent)
                    {
                        // Leaves out a class whose superclass is itself; without this, a root
                        // would be returned as its own child and the recursion would never end.
                        return a.SubClassOf != a;
                    }

                    return false;
                });
            }

            // Without a parent, roots are the classes whose SubClassOf points to themselves.
            return this.schema.Classes.Where(a => (a.Type == SchemaClassType.Abstract || a.Type == SchemaClassType.Structural || a.Type == SchemaClassType.Type88) && a.SubClassOf == a);
        }

        //types are defined from original structural hierarchy, but their properties are collected from parents only. It has to be so otherwise some classes have inconsistent definitions(multiple naming, etc)
        private void BuildProperties(AdSchemaClass adClass, EdmEntityType edmType, IEdmEntityType directoryObjectType)
        {
            // Names from the class's GetParents chain; BuildAuxGraph stops at these and adds to
            // this set as it goes.
            var parents = adClass.GetParents().Select(x => x.LdapDisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var auxGraph = new Dictionary<string, AdSchemaClass>(StringComparer.OrdinalIgnoreCase);

            // Gathers the classes reachable through each auxiliary class into auxGraph, keyed by
            // name.
            foreach (AdSchemaClass aux in adClass.AuxiliaryClasses)
            {
                this.BuildAuxGraph(aux, parents, auxGraph);
            }

            var mandatory = new Dictionary<string, AdSchemaAttribute>(StringComparer.OrdinalIgnoreCase);
            var optional = new Dictionary<string, AdSchemaAttribute>(StringComparer.OrdinalIgnoreCase);
            var attrSpecifiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // The class's own attributes go in first; on a duplicate name the first entry stays
            // and a warning is logged.
            foreach (AdSchemaAttribute attribute in adClass.MandatoryProperties)
            {
                if (!mandatory.TryAdd(attribute.LdapDisplayName, attribute))
                {
                    this.logger.Warn("Mandatory attribute " + attribute.LdapDisplayName + " duplicate");
                }
            }

            foreach (AdSchemaAttribute attribute in adClass.OptionalProperties)
            {
                if (!optional.TryAdd(attribute.LdapDisplayName, attribute))
                {
                    this.logger.Warn("Optional attribute " + attribute.LdapDisplayName + " duplicate");
                }
            }

            // The class's own display specifiers are collected before those of auxiliary classes,
            // and CollectAttrSpecifiers keeps the first value per key, so the class's own labels
            // win.
            this.CollectAttrSpecifiers(attrSpecifiers, adClass.LdapDisplayName);

            // Attributes from auxiliary classes are added only under names not yet present, so the
            // class's own definition of an attribute always wins.
            foreach (var adParent in auxGraph.Values)
            {
                foreach (AdSchemaAttribute attribute in adParent.MandatoryProperties)
                {
                    if (!mandatory.ContainsKey(attribute.LdapDisplayName))
                    {
                        mandatory.Add(attribute.LdapDisplayName, attribute);
                    }
                }

                foreach (AdSchemaAttribute attribute in adParent.OptionalProperties)
                {
                    if (!optional.ContainsKey(attribute.LdapDisplayName))
                    {
                        optional.Add(attribute.LdapDisplayName, attribute);
                    }
                }

                this.CollectAttrSpecifiers(attrSpecifiers, adParent.LdapDisplayName);
            }

            // EDM Properties() includes inherited properties, so an attribute already on an
            // ancestor (or on a reused type) is not declared again on this type.
            var typePropertiesCache = edmType.Properties().Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Mandatory attributes are added first, so an attribute listed as both mandatory and
            // optional is added once, with the Required annotation.
            this.AddProperties(edmType, directoryObjectType, mandatory.Values, true, typePropertiesCache);
            this.AddProperties(edmType, directoryObjectType, optional.Values, false, typePropertiesCache);

            // Runs over inherited properties too, so a class's display specifiers can label
            // properties declared on its ancestors.
            foreach (var property in edmType.Properties())
            {
                this.BuildSpecifierAnnotations(property, attrSpecifiers, edmType);
            }
        }

        private void AddProperties(EdmEntityType edmType, IEdmEntityType directoryObjectType, IEnumerable<AdSchemaAttribute> properties, bool mandatory, HashSet<string> typePropertiesCache)
        {
            foreach (AdSchemaAttribute attribute in properties)
            {
                // Skips names already declared on this type or an ancestor, and names added
                // earlier in this same pass.
                if (typePropertiesCache.Contains(attribute.LdapDisplayName))
                {
                    continue;
                }

                IEdmProperty edmProp = this.BuildProperty(attribute, edmType, directoryObjectType);

                ((EdmStructuredType)edmType).AddProperty(edmProp);
                // Keeps the shared cache up to date, so the optional pass after the mandatory pass
                // does not add the same name again.
                typePropertiesCache.Add(attribute.LdapDisplayName);

                this.BuildAnnotations(attribute, edmProp, mandatory);

                // Records the link only after the property exists, so BuildLinkAnnotations can
                // find it by name on this type.
                this.CollectLinkDetails(edmType, attribute);
            }
        }

        private void BuildAuxGraph(AdSchemaClass adClass, HashSet<string> parents, Dictionary<string, AdSchemaClass> auxGraph)
        {
            // Every class in an AuxiliaryClasses list reached here must be auxiliary; any other
            // kind aborts the build.
            if (adClass.Type != SchemaClassType.Auxiliary)
            {
                throw new InvalidOperationException();
            }

            var parentClasses = adClass.GetParents();

            // Walks the auxiliary class's parent chain in order, collecting each class not yet
            // seen.
            for (var i = 0; i < parentClasses.Count; i++)
            {
                //should be same as parent's
                if (parents.Contains(parentClasses[i].LdapDisplayName))
                {
                    // Stops at the first name already known and takes the rest of the chain as
                    // known too. Example: chain [auxA, top] with top in parents collects auxA,
                    // then stops at top.
                    break;
                }

                // Marking the name before recursing keeps cycles among auxiliary classes from
                // recursing forever.
                parents.Add(parentClasses[i].LdapDisplayName);

                if (!auxGraph.TryAdd(parentClasses[i].LdapDisplayName, parentClasses[i]))
                {
                    this.logger.Warn("Auxilary class " + parentClasses[i].LdapDisplayName + " is already collected");

                    continue;
                }

                // Auxiliary classes of each collected class are followed too, unless their name is
                // already in parents.
                foreach (var aux in parentClasses[i].AuxiliaryClasses)
                {
                    if (!parents.Contains(aux.LdapDisplayName))
                    {
                        this.BuildAuxGraph(aux, parents, auxGraph);
                    }
                }
            }
        }

        private IEdmProperty BuildProperty(AdSchemaAttribute attribute, IEdmStructuredType tgtType, IEdmEntityType directoryObjectType)
        {
            IEdmTypeReference tref = this.BuildTypeReference(attribute);
            if (tref == null)
            {
                this.logger.WarnFormat("Type ref is null. Property: {0}", attribute.LdapDisplayName);

                return null;
            }

            // AsElementType unwraps collections, so a multi-valued DN link still becomes a
            // navigation property, with multiplicity Many rather than ZeroOrOne.
            if (tref.Definition.AsElementType() is IEdmEntityType)
            {
                this.logger.Debug($"AD nav prop: {attribute.LdapDisplayName} Syntax: {attribute.Syntax} Single: {attribute.IsSingleValued}");

                var navigationPropertyInfo = new EdmNavigationPropertyInfo
                {
                    Name = attribute.LdapDisplayName,
                    ContainsTarget = false,
                    TargetMultiplicity = attribute.IsSingleValued ? EdmMultiplicity.ZeroOrOne : EdmMultiplicity.Many,
                    Target = directoryObjectType
                };

                return EdmNavigationProperty.CreateNavigationProperty(tgtType, navigationPropertyInfo);
            }

            // Any other type reference, including collections of primitives or of the
            // compound-link complex type, becomes a structural property.
            return new EdmStructuralProperty(tgtType, attribute.LdapDisplayName, tref);
        }

        private IEdmTypeReference BuildTypeReference(AdSchemaAttribute attribute)
        {
            // A custom type from the converter takes precedence over the syntax mapping below.
            IEdmTypeReference tref = this.propertyConverter.GetCustomTypeReference(attribute);
            if (tref != null)
            {
                return tref;
            }

            bool isCollection = !attribute.IsSingleValued;
            bool isLink = attribute.Link != null;
            switch (attribute.Syntax)
            {
                case ActiveDirectorySyntax.CaseExactString:
                case ActiveDirectorySyntax.CaseIgnoreString:
                case ActiveDirectorySyntax.DirectoryString:
                case ActiveDirectorySyntax.Oid:
                case ActiveDirectorySyntax.IA5String:
                case ActiveDirectorySyntax.PrintableString:
                case ActiveDirectorySyntax.PresentationAddress:
                    // With RangeUpper set, the string is bounded to that length, Unicode and
                    // nullable; for example RangeUpper 64 gives MaxLength 64. Otherwise it is an
                    // unbounded nullable string.
                    tref = attribute.RangeUpper.HasValue ? EdmCoreModel.Instance.GetString(false, attribute.RangeUpper, true, true) : EdmCoreModel.Instance.GetString(true);
                    break;
                case ActiveDirectorySyntax.NumericString:
                    tref = attribute.RangeUpper.HasValue ? EdmCoreModel.Instance.GetString(false, attribute.RangeUpper, true, true) : EdmCoreModel.Instance.GetString(true);
                    break;
                case ActiveDirectorySyntax.OctetString:
                case ActiveDirectorySyntax.SecurityDescriptor:
                case ActiveDirectorySyntax.Sid:
                case ActiveDirectorySyntax.ReplicaLink:
                    // Binary follows the same rule: bounded by RangeUpper when present, unbounded
                    // and nullable otherwise.
                    tref = attribute.RangeUpper.HasValue ? EdmCoreModel.Instance.GetBinary(false, attribute.RangeUpper, true) : EdmCoreModel.Instance.GetBinary(true);

                    break;
                case ActiveDirectorySyntax.Int:
                case ActiveDirectorySyntax.Enumeration:
                    // Nullability depends on the lower range bound: with RangeLower 0 the Int32 is
                    // non-nullable; with no RangeLower it is nullable. Int64 and Bool below follow
                    // the same rule.
                    tref = EdmCoreModel.Instance.GetInt32(!attribute.RangeLower.HasValue);
                    break;
                case ActiveDirectorySyntax.Int64:
                    tref = EdmCoreModel.Instance.GetInt64(!attribute.RangeLower.HasValue);
                    break;
                case ActiveDirectorySyntax.Bool:
                    tref = EdmCoreModel.Instance.GetBoolean(!attribute.RangeLower.HasValue);
                    break;
                case ActiveDirectorySyntax.GeneralizedTime:
                case ActiveDirectorySyntax.UtcTime:
                    // Time syntaxes always map to a nullable DateTimeOffset, whatever the range.
                    tref = EdmCoreModel.Instance.GetDateTimeOffset(true);
                    break;
                case ActiveDirectorySyntax.DNWithBinary:
                    tref = new EdmComplexTypeReference(this.compoundLinkType, true);
                    break;
                case ActiveDirectorySyntax.DNWithString:
                    tref = new EdmComplexTypeReference(this.compoundLinkType, true);
                    break;
                case ActiveDirectorySyntax.DN:
                case ActiveDirectorySyntax.AccessPointDN:
                case ActiveDirectorySyntax.ORName:
                    // A DN attribute with a Link becomes a directoryObject entity reference, which
                    // BuildProperty turns into a navigation property; without a link it is a
                    // string, bounded like the plain string syntaxes.
                    tref = isLink ? new EdmEntityTypeReference(this.dirObjectType, true) : attribute.RangeUpper.HasValue ? EdmCoreModel.Instance.GetString(false, attribute.RangeUpper, true, true) : EdmCoreModel.Instance.GetString(true);
                    break;
                default:
                    // A syntax with no mapping throws and aborts the build, unless the converter
                    // already returned a type for it.
                    throw new NotSupportedException(attribute.Syntax.ToString());
            }

            if (tref == null)
            {
                this.logger.WarnFormat("Unsupported attribute syntax {0}", attribute.Syntax.ToString());

                return null;
            }

            // Wrapping happens after the switch, so a multi-valued attribute becomes a collection
            // of whichever element type was chosen.
            if (isCollection)
            {
                tref = new EdmCollectionTypeReference(new EdmCollectionType(tref));
            }

            return tref;
        }

        /// <summary>
        /// Logs every non-auxiliary schema class that got no type. This covers kinds the walk
        /// skips, classes under a skipped duplicate, and classes whose superclass was never
        /// reached.
        /// </summary>
        private void DumpInconsistances()
        {
            var notMapped = new List<AdSchemaClass>();
            foreach (var adClass in this.schema.Classes)
            {
                if (!this.structuredTypes.ContainsKey("microsoft.ad." + adClass.LdapDisplayName))
                {
                    notMapped.Add(adClass);
                }
            }

            foreach (var adClass in notMapped)
            {
                if (adClass.Type == SchemaClassType.Auxiliary)
                {
                    continue;
                }

                this.logger.WarnFormat("Class not mapped: {0}", adClass.LdapDisplayName);
            }
        }

        private void BuildAnnotations(AdSchemaAttribute adAttribute, IEdmProperty edmProperty, bool required)
        {
            if (required)
            {
                IEdmTerm requiredTerm = this.GetTerm(ShortTerms.Required);
                var edmVocabualaryAnnotation = new EdmVocabularyAnnotation(edmProperty, requiredTerm, new EdmBooleanConstant(true));

                this.annotations.Add(edmVocabualaryAnnotation);
            }

            // ANR is marked only on single-valued properties.
            if (adAttribute.SearchFlags.HasFlag(AdSearchFlags.Anr) && !edmProperty.Type.IsCollection())
            {
                var anrTerm = this.GetTerm(ShortTerms.ANRSet);
                var edmVocabualaryAnnotation = new EdmVocabularyAnnotation(edmProperty, anrTerm, new EdmBooleanConstant(true));

                this.annotations.Add(edmVocabualaryAnnotation);
            }

            if (adAttribute.SystemFlags.HasFlag(AdSystemFlags.AttributeConstructed))
            {
                var computeTerm = this.GetTerm(ShortTerms.Computed);
                var edmVocabualaryAnnotation = new EdmVocabularyAnnotation(edmProperty, computeTerm, new EdmBooleanConstant(true));
                this.annotations.Add(edmVocabualaryAnnotation);
            }

            // && binds tighter than ||: the property is System when it is system-only or not
            // replicated and not in UpdatableSystemAttrs, or whenever it is in ExtraSystemAttrs.
            // Example: distinguishedName is never marked this way; sAMAccountType always is.
            if ((adAttribute.SystemOnly || adAttribute.SystemFlags.HasFlag(AdSystemFlags.AttributeNotReplicated)) && !UpdatableSystemAttrs.Contains(adAttribute.LdapDisplayName) || ExtraSystemAttrs.Contains(adAttribute.LdapDisplayName))
            {
                var sysTerm = this.GetTerm(ShortTerms.System);
                var edmVocabualaryAnnotation = new EdmVocabularyAnnotation(edmProperty, sysTerm, new EdmBooleanConstant(true));
                this.annotations.Add(edmVocabualaryAnnotation);
            }
        }

        private void BuildClassAnnotations(AdSchemaClass adClass, IEdmEntityType classType)
        {
            // A display specifier name, when present, is used as it is; otherwise one is built
            // from the class name.
            var displayName = adClass.DisplaySpecifier?.ClassDisplayName;
            if (string.IsNullOrEmpty(displayName))
            {
                // The first non-null of common name, admin display name and LDAP name is used; an
                // empty result adds no annotation.
                string name = adClass.CommonName ?? adClass.AdminDisplayName ?? adClass.LdapDisplayName;
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                // HashSet.TryGetValue returns the set's own stored element, so a part matching an
                // abbreviation case-insensitively takes the set's spelling; other parts are
                // Pascalized.
                var abbreviations = DisplayNameHelper.Abbreviations.ToHashSet(StringComparer.OrdinalIgnoreCase);
                string[] nameParts = name.Split("-");
                string AggregateWords(IEnumerable<string> nameParts)
                {
                    return string.Join(" ", nameParts.Select(part => abbreviations.TryGetValue(part, out var abbreviation) ? abbreviation : part.Pascalize()));
                }

                // Names with at least three hyphen parts that start with "ms" and "Exch" get a
                // fixed "MS Exchange" prefix in place of those two parts; all other names have
                // every part converted.
                if (nameParts.Count() > 2 && "ms".Equals(nameParts[0], StringComparison.OrdinalIgnoreCase) && "Exch".Equals(nameParts[1], StringComparison.OrdinalIgnoreCase))
                {
                    displayName = "MS Exchange " + AggregateWords(nameParts.Skip(2));
                }
                else
                {
                    displayName = AggregateWords(nameParts);
                }
            }

            if (string.IsNullOrEmpty(displayName))
            {
                return;
            }

            IEdmTerm dispayTerm = this.GetTerm(ShortTerms.DisplayName);
            // Every class display name is prefixed with the localized AD namespace text from
            // Messages.
            displayName = Messages.Schema_AdNamespace + " " + displayName;
            var edmVocabualaryAnnotation = new EdmVocabularyAnnotation(classType, dispayTerm, new EdmStringConstant(displayName));

            this.annotations.Add(edmVocabualaryAnnotation);
        }

        private void BuildSpecifierAnnotations(IEdmProperty edmProperty, Dictionary<string, string> defaultSet, EdmEntityType edmType)
        {
            IEdmVocabularyAnnotation FindNonQualified(IEdmProperty lookupProperty, IEdmTerm term)
            {
                // Matches only unqualified annotations, the ones that apply no matter which type
                // the property is reached through.
                return this.annotations.FirstOrDefault(g => g.Target == lookupProperty && g.Term == term && g.Qualifier == null);
            }

            IEdmVocabularyAnnotation FindAny(IEdmProperty lookupProperty, IEdmTerm term)
            {
                return this.annotations.FirstOrDefault(i => i.Target == lookupProperty && i.Term == term);
            }

            // defaultSet maps property names to display labels collected from the class's
            // specifiers; a property with no entry gets nothing.
            defaultSet.TryGetValue(edmProperty.Name, out var adClassDefaultPropertySet);

            if (adClassDefaultPropertySet != null)
            {
                IEdmTerm dispTerm = this.GetTerm(ShortTerms.DisplayName);

                // Skips the property when an unqualified DisplayName annotation already has the
                // same text.
                if (FindNonQualified(edmProperty, dispTerm)?.Value is not EdmStringConstant constant || constant.Value != adClassDefaultPropertySet)
                {
                    // When the property already has some DisplayName annotation and is inherited,
                    // the new one is qualified with this type's full name so per-class labels can
                    // coexist. Example: "name" declared on directoryObject, labeled again for
                    // user, gets qualifier "microsoft.ad.user".
                    var qual = FindAny(edmProperty, dispTerm) is not null && edmProperty.DeclaringType != edmType ? edmType.FullTypeName() : null;
                    var edmVocabularyAnnotation = new EdmVocabularyAnnotation(edmProperty, dispTerm, qual, new EdmStringConstant(adClassDefaultPropertySet));

                    this.annotations.Add(edmVocabularyAnnotation);
                }

                dispTerm = this.GetTerm(ShortTerms.DefaultSet);
            }
        }

        private IEdmTerm GetTerm(string name)
        {
            if (!this.terms.TryGetValue(name, out IEdmTerm term))
            {
                // The term is fetched from the collector on the first request and cached,
                // case-insensitively, for later calls.
                this.terms.Add(name, term = this.annotationCollector.GetTerm(name));
            }

            return term;
        }

        private void CollectLinkDetails(EdmEntityType type, AdSchemaAttribute adAttribute)
        {
            // Only attributes with a linked partner attribute are recorded.
            if (adAttribute.Link == null)
            {
                return;
            }

            // Creates the list for this type on its first link attribute.
            if (!this.links.TryGetValue(type, out var linkProps))
            {
                linkProps = new List<(bool replicated, string property, string target)>();
                this.links[type] = linkProps;
            }

            // Flag true when this attribute is not replicated but its partner is; false for the
            // reverse. When both flags match, the pair is only logged and gets no link annotation.
            if (adAttribute.SystemFlags.HasFlag(AdSystemFlags.AttributeNotReplicated) && !adAttribute.Link.SystemFlags.HasFlag(AdSystemFlags.AttributeNotReplicated))
            {
                linkProps.Add((true, adAttribute.LdapDisplayName, adAttribute.Link.LdapDisplayName));
            }
            else if (!adAttribute.SystemFlags.HasFlag(AdSystemFlags.AttributeNotReplicated) && adAttribute.Link.SystemFlags.HasFlag(AdSystemFlags.AttributeNotReplicated))
            {
                linkProps.Add((false, adAttribute.LdapDisplayName, adAttribute.Link.LdapDisplayName));
            }
            else
            {
                this.logger.Warn("Unable to determine links relation: " + adAttribute.LdapDisplayName + " : " + adAttribute.Link.LdapDisplayName);
            }
        }

        private void BuildLinkAnnotations()
        {
            // The variable names are crossed with their terms: backLink holds the ForwardLink term
            // and forwardLink holds the BackLink term.
            IEdmTerm backLink = this.GetTerm(ShortTerms.ForwardLink);
            IEdmTerm forwardLink = this.GetTerm(ShortTerms.BackLink);
            IEdmTerm deltaExpandTerm = this.GetTerm(ShortTerms.DeltaExpandSupported);

            string[] runtimeDirType = new[] { this.dirObjectType.FullTypeName() };

            foreach (var entry in this.links)
            {
                foreach (var linkProp in entry.Value)
                {
                    var tgtEdmProp = entry.Key.FindProperty(linkProp.Item2);

                    // Entries with flag false also get DeltaExpandSupported.
                    if (!linkProp.Item1)
                    {
                        this.annotations.Add(new EdmVocabularyAnnotation(tgtEdmProp, deltaExpandTerm, new EdmBooleanConstant(true)));
                    }

                    // If directoryObject declares the partner attribute, it alone is the target;
                    // otherwise every built type declaring it is listed.
                    string[] targets = this.dirObjectType.HasDeclaredProperty(linkProp.Item3) ? runtimeDirType : this.structuredTypes.Values.Where(item => item.HasDeclaredProperty(linkProp.Item3)).Select(item => item.FullTypeName()).ToArray();

                    // An empty target list is only logged; the annotation below is still emitted
                    // with empty LinkedTypes.
                    if (!targets.Any())
                    {
                        this.logger.Warn("No type found for link " + linkProp.Item3);
                    }

                    // The annotation value is a record { Name: partner attribute name,
                    // LinkedTypes: target type names }.
                    var prop = new EdmPropertyConstructor("Name", new EdmStringConstant(linkProp.Item3));

                    var targetsArray = targets.Select(item => new EdmStringConstant(item)).ToArray();
                    var collectionExpression = new EdmCollectionExpression(targetsArray);
                    var cons = new EdmPropertyConstructor("LinkedTypes", collectionExpression);

                    // Flag true uses the BackLink term (held in forwardLink); flag false uses the
                    // ForwardLink term.
                    this.annotations.Add(
                        new EdmVocabularyAnnotation(
                            tgtEdmProp,
                            linkProp.Item1 ? forwardLink : backLink,
                            new EdmRecordExpression(prop, cons)));
                }
            }
        }

        /// <summary>
        /// Adds only keys not yet present, so the first class to supply a label for a property
        /// keeps it.
        /// </summary>
        private void CollectAttrSpecifiers(Dictionary<string, string> names, string className)
        {
            foreach (var kvp in this.schema.GetClassDisplayAttributes(className))
            {
                if (!names.ContainsKey(kvp.Key))
                {
                    names.Add(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Each synthetic property is added only if FindProperty, which also searches base types,
        /// finds no property by that name. So a reused type or a subtype of a type that already has
        /// it does not get it twice.
        /// </summary>
        private void AddCustomAttributes(EdmEntityType entityType)
        {
            if (entityType.HasName("microsoft.ad.user"))
            {
                if (entityType.FindProperty("password") == null)
                {
                    entityType.AddStructuralProperty("password", EdmPrimitiveTypeKind.String);
                }

                if (entityType.FindProperty("accountEnabled") == null)
                {
                    entityType.AddStructuralProperty("accountEnabled", EdmPrimitiveTypeKind.Boolean);
                }

                if (entityType.FindProperty("va_userCannotChangePassword") == null)
                {
                    entityType.AddStructuralProperty("va_userCannotChangePassword", EdmPrimitiveTypeKind.Boolean);
                }

                // The user type gets one Boolean property per name in the accountControlFlag enum.
                foreach (var accountControlFlagString in Enum.GetNames<accountControlFlag>())
                {
                    if (entityType.FindProperty(accountControlFlagString) == null)
                    {
                        entityType.AddStructuralProperty(accountControlFlagString, EdmPrimitiveTypeKind.Boolean);
                    }
                }
            }

            if (entityType.HasAnyNameOf("microsoft.ad.group", "microsoft.ad.user"))
            {
                // va_samAccountType is added only when the runtime schema maps samAccountType to
                // an EDM enum type.
                if (this.schemaService.RuntimeSchema.GetEdmType(typeof(samAccountType)) is IEdmEnumType samEnum)
                {
                    if (entityType.FindProperty("va_samAccountType") == null)
                    {
                        entityType.AddStructuralProperty("va_samAccountType", new EdmEnumTypeReference(samEnum, true));
                    }
                }
            }

            if (entityType.HasName("microsoft.ad.group"))
            {
                if (entityType.FindProperty("va_groupScope") == null)
                {
                    var enumType = this.schemaService.RuntimeSchema.GetEdmType(typeof(groupScope)) as IEdmEnumType;
                    entityType.AddStructuralProperty("va_groupScope", new EdmEnumTypeReference(enumType, true));
                }

                if (entityType.FindProperty("va_groupCategory") == null)
                {
                    var enumType = this.schemaService.RuntimeSchema.GetEdmType(typeof(groupCategory)) as IEdmEnumType;
                    entityType.AddStructuralProperty("va_groupCategory", new EdmEnumTypeReference(enumType, true));
                }
            }

            if (entityType.HasName("microsoft.ad.trustedDomain"))
            {
                // The trustedDomain type gets one Boolean property per name in the trustAttributes
                // enum.
                foreach (var trustAttributeString in Enum.GetNames<trustAttributes>())
                {
                    if (entityType.FindProperty(trustAttributeString) == null)
                    {
                        entityType.AddStructuralProperty(trustAttributeString, EdmPrimitiveTypeKind.Boolean);
                    }
                }

                if (entityType.FindProperty("va_trustDirection") == null)
                {
                    var enumType = this.schemaService.RuntimeSchema.GetEdmType(typeof(trustDirection)) as IEdmEnumType;
                    entityType.AddStructuralProperty("va_trustDirection", new EdmEnumTypeReference(enumType, true));
                }

                if (entityType.FindProperty("va_trustType") == null)
                {
                    var enumType = this.schemaService.RuntimeSchema.GetEdmType(typeof(trustType)) as IEdmEnumType;
                    entityType.AddStructuralProperty("va_trustType", new EdmEnumTypeReference(enumType, true));
                }
            }

            if (entityType.HasName("microsoft.ad.dnsNode"))
            {
                this.AddDsnPropertyAttributes(entityType);
                this.AddDsnRecordAttributes(entityType);
                this.AddCustomProperty(entityType, "va_dnsRecordTimeStamp", EdmPrimitiveTypeKind.DateTimeOffset);
                this.AddCustomProperty(entityType, "va_dnsRecordTtl", EdmPrimitiveTypeKind.DateTimeOffset);
            }

            if (entityType.HasName("microsoft.ad.dnsZone"))
            {
                this.AddDsnPropertyAttributes(entityType);
            }

            if (entityType.HasName("microsoft.ad.groupPolicyContainer"))
            {
                this.AddGpoPropertyAttributes(entityType);
                this.AddCustomProperty<softLink>(entityType, "va_WmiFilter");
            }

            // This depends on properties, not on the type name: any type that has gPLink, directly
            // or inherited, gets va_GPLinks, unless an ancestor already has it.
            if (entityType.FindProperty("gPLink") != null)
            {
                this.AddCustomCollectionProperty<gpoLink>(entityType, "va_GPLinks");
            }

            if (entityType.HasName("microsoft.ad.msWMI_Som"))
            {
                this.AddCustomCollectionProperty<gpoWmiQuery>(entityType, "va_WmiQueries");
                this.AddCustomProperty(entityType, "va_wmiChangeDate", EdmPrimitiveTypeKind.DateTimeOffset);
                this.AddCustomProperty(entityType, "va_wmiCreationDate", EdmPrimitiveTypeKind.DateTimeOffset);
            }
        }

        private void AddGpoPropertyAttributes(EdmEntityType entityType)
        {
            this.AddCustomCollectionProperty<gpoPolicySetting>(entityType, "va_gpoPolicySettings");
            this.AddCustomProperty(entityType, "va_ComputerRevision", EdmPrimitiveTypeKind.Int32);
            this.AddCustomProperty(entityType, "va_UserRevision", EdmPrimitiveTypeKind.Int32);
            this.AddCustomCollectionProperty(entityType, "va_MachineExtensionNames", EdmPrimitiveTypeKind.String);
            this.AddCustomCollectionProperty(entityType, "va_UserExtensionNames", EdmPrimitiveTypeKind.String);
            this.AddCustomProperty(entityType, "va_gpcDirSecurityDescriptor", EdmPrimitiveTypeKind.Binary);
        }

        /// <summary>
        /// Property names come from dnsRecordType member names. Some record kinds share one complex
        /// type: A and AAAA; NS through DNAME; TEXT and HINFO. The last property takes records not
        /// split out by kind.
        /// </summary>
        private void AddDsnRecordAttributes(EdmEntityType entityType)
        {
            this.AddCustomCollectionProperty<dnsRecordEMPTY>(entityType, $"va_dnsRecord{dnsRecordType.None}");
            this.AddCustomCollectionProperty<dnsRecordA>(entityType, $"va_dnsRecord{dnsRecordType.A}");
            this.AddCustomCollectionProperty<dnsRecordA>(entityType, $"va_dnsRecord{dnsRecordType.AAAA}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.NS}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.MD}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.MF}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.CNAME}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.MB}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.MG}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.MR}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.PTR}");
            this.AddCustomCollectionProperty<dnsRecordPtr>(entityType, $"va_dnsRecord{dnsRecordType.DNAME}");
            this.AddCustomCollectionProperty<dnsRecordSoa>(entityType, $"va_dnsRecord{dnsRecordType.SOA}");
            this.AddCustomCollectionProperty<dnsRecordSrv>(entityType, $"va_dnsRecord{dnsRecordType.SRV}");
            this.AddCustomCollectionProperty<dnsRecordMx>(entityType, $"va_dnsRecord{dnsRecordType.MX}");
            this.AddCustomCollectionProperty<dnsRecordTxt>(entityType, $"va_dnsRecord{dnsRecordType.TEXT}");
            this.AddCustomCollectionProperty<dnsRecordTxt>(entityType, $"va_dnsRecord{dnsRecordType.HINFO}");
            this.AddCustomCollectionProperty<dnsRecordWks>(entityType, $"va_dnsRecord{dnsRecordType.WKS}");
            this.AddCustomCollectionProperty<dnsRecordDefault>(entityType, "va_dnsRecord");
        }

        /// <summary>
        /// These properties are added to both dnsNode and dnsZone; a call with a name already
        /// present does nothing.
        /// </summary>
        private void AddDsnPropertyAttributes(EdmEntityType entityType)
        {
            this.AddCustomPropertyEnum<dnsZoneType>(entityType, "va_zoneType");
            this.AddCustomPropertyEnum<dnsZoneUpdate>(entityType, "va_allowUpdate");
            this.AddCustomProperty(entityType, "va_secureTime", EdmPrimitiveTypeKind.DateTimeOffset);
            this.AddCustomProperty(entityType, "va_norefreshInterval", EdmPrimitiveTypeKind.Int32);
            this.AddCustomProperty(entityType, "va_refreshInterval", EdmPrimitiveTypeKind.Int32);
            this.AddCustomPropertyEnum<dnsZoneAging>(entityType, "va_agingState");
            this.AddCustomCollectionProperty(entityType, "va_masterServers", EdmPrimitiveTypeKind.String);
            this.AddCustomCollectionProperty(entityType, "va_scavengingServers", EdmPrimitiveTypeKind.String);
            this.AddCustomCollectionProperty(entityType, "va_autoNsServers", EdmPrimitiveTypeKind.String);
            this.AddCustomCollectionProperty(entityType, "va_masterServers", EdmPrimitiveTypeKind.String);
            this.AddCustomCollectionProperty(entityType, "va_scavengingServers", EdmPrimitiveTypeKind.String);
            this.AddCustomCollectionProperty(entityType, "va_autoNsServers", EdmPrimitiveTypeKind.String);
            this.AddCustomProperty(entityType, "va_agingEnabledTime", EdmPrimitiveTypeKind.DateTimeOffset);
            this.AddCustomProperty(entityType, "va_deletedFromHostname", EdmPrimitiveTypeKind.String);
            this.AddCustomPropertyEnum<dcPromoConvertFlag>(entityType, "va_dcPromoConvert");
            this.AddCustomPropertyEnum<nodeDbflags>(entityType, "va_nodeDbflags");
        }

        /// <summary>
        /// The element type is the complex type the runtime schema maps from T; elements are
        /// nullable.
        /// </summary>
        private void AddCustomCollectionProperty<T>(EdmEntityType entityType, string name)
        {
            if (entityType.FindProperty(name) == null)
            {
                var collectionType = new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(this.schemaService.RuntimeSchema.GetEdmType(typeof(T)) as IEdmComplexType, true)));
                entityType.AddStructuralProperty(name, collectionType);
            }
        }

        private void AddCustomProperty<T>(EdmEntityType entityType, string name)
        {
            if (entityType.FindProperty(name) == null)
            {
                var propertyType = new EdmComplexTypeReference(this.schemaService.RuntimeSchema.GetEdmType(typeof(T)) as IEdmComplexType, true);
                entityType.AddStructuralProperty(name, propertyType);
            }
        }

        /// <summary>
        /// Adds a nullable primitive property.
        /// </summary>
        private void AddCustomProperty(EdmEntityType entityType, string name, EdmPrimitiveTypeKind kind)
        {
            if (entityType.FindProperty(name) == null)
            {
                entityType.AddStructuralProperty(name, kind, true);
            }
        }

        private void AddCustomCollectionProperty(EdmEntityType entityType, string name, EdmPrimitiveTypeKind kind)
        {
            if (entityType.FindProperty(name) == null)
            {
                var collectionType = new EdmCollectionTypeReference(new EdmCollectionType(new EdmPrimitiveTypeReference(EdmCoreModel.Instance.GetPrimitiveType(kind), true)));
                entityType.AddStructuralProperty(name, collectionType);
            }
        }

        /// <summary>
        /// The enum type comes from the runtime schema mapping for T, and the property is nullable.
        /// </summary>
        private void AddCustomPropertyEnum<T>(EdmEntityType entityType, string name) where T : Enum
        {
            if (entityType.FindProperty(name) == null)
            {
                var enumType = this.schemaService.RuntimeSchema.GetEdmType(typeof(T)) as IEdmEnumType;
                entityType.AddStructuralProperty(name, new EdmEnumTypeReference(enumType, true));
            }
        }

        /// <summary>
        /// Names that keep the System annotation off even when the attribute is system-only or not
        /// replicated.
        /// </summary>
        private static readonly HashSet<string> UpdatableSystemAttrs = new(new[] { "distinguishedName" }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names that always get the System annotation, whatever their flags.
        /// </summary>
        private static readonly HashSet<string> ExtraSystemAttrs = new(new[] { "sAMAccountType" }, StringComparer.OrdinalIgnoreCase);
    }
}
