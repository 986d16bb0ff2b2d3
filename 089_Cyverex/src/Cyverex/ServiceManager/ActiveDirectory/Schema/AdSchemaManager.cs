/*
 * Builds the Active Directory schema model used by the rest of the service, either from bundled
 * JSON templates or from live LDAP searches of each connected forest. Loaded attribute, class,
 * display specifier and extended-right entries are fed into one AdSchemaMerger owned by this
 * instance. MergeSchema then builds a schema from it, stores that schema in the shared schema
 * holder and builds an EDM model from it. ReloadAsync drives a live load and raises or dismisses
 * alerts per partition and per forest, and InitializeAsync runs it once at startup. The lookup
 * methods only read whatever schema the holder currently has, so they reflect the most recent
 * merge.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Ensure.That;
using log4net;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    sealed class AdSchemaManager : IAdSchemaManager, IInitializationTask, IAdSchemaLookup
    {
        #region Fields

        /// <summary>
        /// LDAP attributes requested for each classSchema entry; every name read in
        /// LoadClassesAsync must appear here, or the search returns no value for it and the class
        /// field stays empty.
        /// </summary>
        static readonly string[] ClassSchemaAttributes = [
            "adminDisplayName",
            "schemaIDGUID",
            "objectClassCategory",
            "cn",
            "description",
            "isDefunct",
            "governsID",
            "subClassOf",
            "auxiliaryClass",
            "possSuperiors",
            "possibleInferiors",
            "mustContain",
            "mayContain",
            "name",
            "systemAuxiliaryClass",
            "systemFlags",
            "systemMayContain",
            "systemMustContain",
            "systemPossSuperiors",
            "lDAPDisplayName",
        ];

        /// <summary>
        /// LDAP attributes requested for each attributeSchema entry; LoadAttributesAsync reads only
        /// names listed here, including the three used to work out the syntax.
        /// </summary>
        static readonly string[] AttributeSchemaAttributes = [
            "adminDisplayName",
            "rangeLower",
            "rangeUpper",
            "isSingleValued",
            "isMemberOfPartialAttributeSet",
            "attributeSyntax",
            "schemaIDGUID",
            "attributeSecurityGUID",
            "searchFlags",
            "systemFlags",
            "description",
            "name",
            "cn",
            "lDAPDisplayName",
            "linkID",
            "oMObjectClass",
            "oMSyntax",
            "systemOnly"
        ];

        /// <summary>
        /// Attributes requested for display specifiers; LoadDisplaySpecifiersAsync reads all three.
        /// </summary>
        static readonly string[] DisplaySpecifierAttributes = [
            "attributeDisplayNames",
            "classDisplayName",
            "name"
        ];

        static readonly Syntax[] Syntaxes = [
            new Syntax { adSyntax = ActiveDirectorySyntax.CaseExactString, attributeSyntax = "2.5.5.3", oMSyntax = 27 },
            new Syntax { adSyntax = ActiveDirectorySyntax.CaseIgnoreString, attributeSyntax = "2.5.5.4", oMSyntax = 20 },
            new Syntax { adSyntax = ActiveDirectorySyntax.NumericString, attributeSyntax = "2.5.5.6", oMSyntax = 18 },
            new Syntax { adSyntax = ActiveDirectorySyntax.DirectoryString, attributeSyntax = "2.5.5.12", oMSyntax = 64 },
            new Syntax { adSyntax = ActiveDirectorySyntax.OctetString, attributeSyntax = "2.5.5.10", oMSyntax = 4 },
            new Syntax { adSyntax = ActiveDirectorySyntax.SecurityDescriptor, attributeSyntax = "2.5.5.15", oMSyntax = 66},
            new Syntax { adSyntax = ActiveDirectorySyntax.Int, attributeSyntax = "2.5.5.9", oMSyntax = 2},
            new Syntax { adSyntax = ActiveDirectorySyntax.Int64, attributeSyntax = "2.5.5.16", oMSyntax = 65},
            new Syntax { adSyntax = ActiveDirectorySyntax.Bool, attributeSyntax = "2.5.5.8", oMSyntax = 1},
            new Syntax { adSyntax = ActiveDirectorySyntax.Oid, attributeSyntax = "2.5.5.2", oMSyntax = 6},
            new Syntax { adSyntax = ActiveDirectorySyntax.GeneralizedTime, attributeSyntax = "2.5.5.11", oMSyntax = 24},
            new Syntax { adSyntax = ActiveDirectorySyntax.UtcTime, attributeSyntax = "2.5.5.11", oMSyntax = 23},
            new Syntax { adSyntax = ActiveDirectorySyntax.DN, attributeSyntax = "2.5.5.1", oMSyntax = 127, oMObjectClass = [43,12,2,135,115,28,0,133,74] },
            new Syntax { adSyntax = ActiveDirectorySyntax.DNWithBinary, attributeSyntax = "2.5.5.7", oMSyntax = 127, oMObjectClass = [42,134,72,134,247,20,1,1,1,11] },
            new Syntax { adSyntax = ActiveDirectorySyntax.DNWithString, attributeSyntax = "2.5.5.14", oMSyntax = 127, oMObjectClass = [42,134,72,134,247,20,1,1,1,12] },
            new Syntax { adSyntax = ActiveDirectorySyntax.Enumeration, attributeSyntax = "2.5.5.9", oMSyntax = 10 },
            new Syntax { adSyntax = ActiveDirectorySyntax.IA5String, attributeSyntax = "2.5.5.5", oMSyntax = 22 },
            new Syntax { adSyntax = ActiveDirectorySyntax.PrintableString, attributeSyntax = "2.5.5.5", oMSyntax = 19 },
            new Syntax { adSyntax = ActiveDirectorySyntax.Sid, attributeSyntax = "2.5.5.17", oMSyntax = 4 },
            new Syntax { adSyntax = ActiveDirectorySyntax.AccessPointDN, attributeSyntax = "2.5.5.14", oMSyntax = 127, oMObjectClass = [43,12,2,135,115,28,0,133,62] },
            new Syntax { adSyntax = ActiveDirectorySyntax.ORName, attributeSyntax = "2.5.5.7", oMSyntax = 127, oMObjectClass = [86,6,1,2,5,11,29] },
            new Syntax { adSyntax = ActiveDirectorySyntax.PresentationAddress, attributeSyntax = "2.5.5.13", oMSyntax = 127, oMObjectClass = [43,12,2,135,115,28,0,133,92] },
            new Syntax { adSyntax = ActiveDirectorySyntax.ReplicaLink, attributeSyntax = "2.5.5.10", oMSyntax = 127, oMObjectClass = [42,134,72,134,247,20,1,1,1,6] }
        ];
        private readonly ILog logger;
        private readonly IAdDomainManager domainManager;
        /// <summary>
        /// Shared holder of the current schema; MergeSchema replaces its value, and every lookup
        /// method reads from it.
        /// </summary>
        private readonly IAdSchemaHolder schemaHolder;
        private readonly ISchemaService schemaService;
        private readonly IPropertyConverter propertyConverter;
        private readonly IActiveDirectoryAlerting alerting;
        /// <summary>
        /// Built in the constructor and kept for the object's lifetime. LoadDefaultSchema and
        /// LoadForestAsync both add entries to it before MergeSchema calls BuildSchema.
        /// </summary>
        private readonly AdSchemaMerger schemaMerger;
        private readonly ITemplateLoader templateLoader;
        private readonly IAnnotationCollector annotationCollector;

        #endregion Fields

        #region Constructors

        public AdSchemaManager(
            ILog logger,
            ISchemaService schemaService,
            IAdDomainManager domainManager,
            IActiveDirectoryAlerting alerting,
            IAdSchemaHolder schemaHolder,
            ITemplateLoader templateLoader,
            IAnnotationCollector annotationCollector,
            IPropertyConverter propertyConverter)
        {
            EnsureArg.IsNotNull(logger);
            EnsureArg.IsNotNull(domainManager);
            EnsureArg.IsNotNull(schemaHolder);
            EnsureArg.IsNotNull(schemaService);
            EnsureArg.IsNotNull(propertyConverter);

            this.logger = logger;
            this.domainManager = domainManager;
            this.schemaHolder = schemaHolder;
            this.schemaService = schemaService;
            this.propertyConverter = propertyConverter;
            this.annotationCollector = annotationCollector;
            this.alerting = alerting;
            this.templateLoader = templateLoader;
            this.schemaMerger = new AdSchemaMerger(logger);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Reports failures through alerts rather than by throwing. A full success dismisses the
        /// general schema load alert (passed null), and any exception is logged and raised as a
        /// schema load alert. The startup flag is passed through to decide whether the schema
        /// service is told to update.
        /// </summary>
        public async Task ReloadAsync(bool startup)
        {
            this.logger.Info("Reloading AD schema");
            try
            {
                await this.LoadSchemaAsync(startup);
                await this.alerting.DismissSchemaLoadAlertAsync(null);
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to load AD schema", e);
                await this.alerting.AlertSchemaLoadAsync(e);
            }
        }

        /// <summary>
        /// Seeds the merger from the four JSON templates under the Schema folder and merges them,
        /// with no directory access. A template that loads as null is skipped, so the merge still
        /// runs with the remaining sets. The counts in the log use null-conditional access and come
        /// out empty for a missing template.
        /// </summary>
        public void LoadDefaultSchema()
        {
            var warmAttrs = templateLoader.Load<AdSchemaAttributeInfo[]>(Path.Combine("Schema", "DefaultDirectoryAttrs.json"), false, false);
            var warmClasses = templateLoader.Load<AdSchemaClassInfo[]>(Path.Combine("Schema", "DefaultDirectoryClasses.json"), false, false);
            var warmSpecifiers = templateLoader.Load<AdDisplaySpecifierInfo[]>(Path.Combine("Schema", "DefaultDirectorySpecifiers.json"), false, false);
            var warmPropertySets = templateLoader.Load<AdSchemaPropertySet[]>(Path.Combine("Schema", "DefaultDirectoryRights.json"), false, false);

            if (warmAttrs != null)
                Array.ForEach(warmAttrs, item => schemaMerger.AddAttributeInfo(item));

            if (warmClasses != null)
                Array.ForEach(warmClasses, item => schemaMerger.AddClassInfo(item));

            if (warmSpecifiers != null)
                Array.ForEach(warmSpecifiers, item => schemaMerger.AddDisplaySpecifierInfo(item));

            if (warmPropertySets != null)
                schemaMerger.AddPropertySets(warmPropertySets);

            MergeSchema();

            this.logger.Warn($"Loaded default AD schema. Classes: {warmClasses?.Count()} Attrs: {warmAttrs?.Count()} Specifiers: {warmSpecifiers?.Count()}");
        }

        /// <summary>
        /// Walks every known domain partition, loading the schema at most once per forest. A
        /// disconnected partition is skipped: it raises an access alert only when it has an error
        /// and is not disabled, and otherwise the access alert is dismissed. The results are then
        /// grouped by forest to raise or dismiss the forest alerts. The merged schema is rebuilt
        /// only if at least one forest loaded.
        /// </summary>
        private async Task LoadSchemaAsync(bool startup)
        {
            var partitions = await this.domainManager.GetAllDomainsAsync();
            var statuses = new List<SchemaLoadStatus>();
            foreach (var partition in partitions)
            {
                if (!partition.Connected)
                {
                    if (partition.Error != null && !await this.domainManager.IsDisabledAsync(partition.Id))
                        await this.alerting.AlertPartitionAccessAsync(partition);
                    else
                        await this.alerting.DismissPartitionAccessAlertAsync(partition);
                    this.logger.WarnFormat("Skip loading schema for partition: {0}", partition.DistinguishedName, partition.Error);
                    continue;
                }
                await this.alerting.DismissPartitionAccessAlertAsync(partition);
                // Forest names are compared case-insensitively. Only a successful status blocks
                // the check, so if one partition of a forest fails, the next partition of the same
                // forest is still tried.
                if (statuses.Any(item => item.Loaded && item.ForestName.Equals(partition.ForestName, StringComparison.OrdinalIgnoreCase)))
                {
                    this.logger.Info($"Skip loading schema from partition {partition.DistinguishedName}. Forest {partition.ForestName} schema is already loaded.");
                    continue;
                }
                var failure = await this.LoadForestAsync(partition);
                statuses.Add(new SchemaLoadStatus { Partition = partition, Failure = failure });
            }
            // Example: partitions P1 and P2 are both in forest F. P1 fails and P2 loads, so group
            // "f" has a loaded status and the F alert is dismissed using P1, the first status. If
            // both failed, the alert would carry P1's failure only.
            foreach (var forestGroup in statuses.GroupBy(item => item.ForestName.ToLower()))
            {
                // Statuses with an empty forest name get no forest-level alert.
                if (string.IsNullOrEmpty(forestGroup.Key))
                    continue;
                var partition = forestGroup.First();
                if (forestGroup.Any(item => item.Loaded))
                {
                    await this.alerting.DismissSchemaLoadAlertAsync(partition.Partition);
                }
                else
                {
                    var failure = partition.Failure;
                    await this.alerting.AlertForestSchemaLoadAsync(partition.Partition, failure);
                }
            }
            if (statuses.Any(item => item.Loaded))
            {
                var schema = this.MergeSchema();
                this.logger.Warn($"Loaded live AD schema. Classes: {schema.Classes?.Count()} Attrs: {schema.Attributes?.Count()}");
                // At startup the schema service is not updated here; later reloads push the new
                // schema to it.
                if (!startup) await this.schemaService.UpdateAsync();
            }
            else
            {
                this.logger.Warn("Live AD schema is not loaded");
            }
        }

        /// <summary>
        /// Startup entry point for the initialization task. ReloadAsync already catches load
        /// failures, so this catch only logs what escapes from the alerting or logging calls
        /// themselves.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                await this.ReloadAsync(true);
            }
            catch (Exception e)
            {
                this.logger.WarnFormat("[Initialize]: Failed: {0}", e);
            }
        }

        /// <summary>
        /// This and the lookup methods below read the holder's current schema on every call, so a
        /// result can change after a reload.
        /// </summary>
        public string GetPropertyName(Guid schemaIdGuid)
        {
            var attributeSchema = this.schemaHolder.AdSchema;
            return attributeSchema.GetAttrNameById(schemaIdGuid);
        }

        public Guid? GetPropertySchemaGuid(string propertyName)
        {
            var attributeSchema = this.schemaHolder.AdSchema;
            return attributeSchema.GetAttribute(propertyName)?.SchemaGuid;
        }

        /// <summary>
        /// Returns the distinct LDAP display names of the attributes whose resolved syntax equals
        /// the given one. ToArray evaluates the query against the schema snapshot taken at the
        /// start of the call.
        /// </summary>
        public IEnumerable<string> GetSyntaxAttributes(ActiveDirectorySyntax directorySyntax)
        {
            var schema = this.schemaHolder.AdSchema;
            return schema.Attributes.Where(a => a.Syntax == directorySyntax)
                .Select(a => a.LdapDisplayName)
                .Distinct().ToArray();
        }

        public string GetClassName(Guid schemaIdGuid)
        {
            return this.schemaHolder.AdSchema.GetTypeNameById(schemaIdGuid);
        }

        public string GetPropertySetName(Guid schemaIdGuid)
        {
            return this.schemaHolder.AdSchema.GetPropertySetById(schemaIdGuid);
        }

        public IEnumerable<string> GetMandatoryAttributes(string className)
        {
            var attributeSchema = this.schemaHolder.AdSchema;
            return attributeSchema.GetMandatoryAttributes(className).Select(a => a.LdapDisplayName).ToArray();
        }

        /// <summary>
        /// Returns the exception instead of throwing, so LoadSchemaAsync can record a per-forest
        /// failure and carry on with the other partitions. All four searches finish before anything
        /// is added to the merger, so a failure in any of them adds nothing from this forest. An
        /// empty attribute, class or specifier result throws and counts as a failure, while empty
        /// property sets do not.
        /// </summary>
        private async Task<Exception> LoadForestAsync(AdDomain domain)
        {
            try
            {
                var attributesBag = await LoadAttributesAsync(domain);
                var classesBag = await LoadClassesAsync(domain);
                var specidiersBag = await LoadDisplaySpecifiersAsync(domain);
                var propertySets = await LoadPropertySetsAsync(domain);
                foreach (var item in attributesBag.Values)
                    this.schemaMerger.AddAttributeInfo(item);
                foreach (var item in classesBag.Values)
                    this.schemaMerger.AddClassInfo(item);
                foreach (var item in specidiersBag.Values)
                    this.schemaMerger.AddDisplaySpecifierInfo(item);
                this.schemaMerger.AddPropertySets(propertySets);
                this.logger.Warn($"Loaded live AD schema. Forest: {domain?.ForestName}. Classes: {classesBag?.Count} Attrs: {attributesBag?.Count} Specs: {specidiersBag?.Count} Sets: {propertySets.Count()}");
                return null;
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to load schema from forest " + domain.ForestName, e);
                return e;
            }
        }

        /// <summary>
        /// Keeps the previous schema only to log the before and after counts. The new schema is
        /// stored in the holder before the EDM model is built from it. The comparison is logged
        /// only when the previous schema already had classes, so the first merge produces no
        /// comparison line.
        /// </summary>
        private AdSchema MergeSchema()
        {
            var currentSchema = this.schemaHolder.AdSchema;
            var newSchema = this.schemaMerger.BuildSchema();
            this.schemaHolder.SetAdSchema(newSchema);
            var builder = new EdmModelBuilder(logger, newSchema, propertyConverter, annotationCollector, schemaService);
            builder.Build();
            if (currentSchema.Classes.Any())
            {
                this.logger.Warn($"Merged AD schema. Classes: {currentSchema.Classes.Count()} > {newSchema.Classes?.Count()} Attrs: {currentSchema.Attributes.Count()} > {newSchema.Attributes.Count()}");
            }
            return newSchema;
        }

        /// <summary>
        /// Searches the whole schema subtree for attributeSchema objects and keys them by
        /// lDAPDisplayName, ignoring case. A duplicate name keeps the first entry and logs a
        /// warning. Finding no attributes at all throws, which marks the forest as failed.
        /// </summary>
        private async Task<Dictionary<string, AdSchemaAttributeInfo>> LoadAttributesAsync(AdDomain domain)
        {
            var result = new Dictionary<string, AdSchemaAttributeInfo>(StringComparer.OrdinalIgnoreCase);
            var searchRequest = new SearchRequest(
                domain.SchemaDn,
                "(&(objectClass=attributeSchema))",
                SearchScope.Subtree,
                AttributeSchemaAttributes);
            foreach (var entry in await domain.Connection.SearchAllAsync(searchRequest, 2000))
            {
                var attribute = new AdSchemaAttributeInfo
                {
                    AdminDisplayName = entry.Attributes.GetStringValue("adminDisplayName"),
                    RangeLower = entry.Attributes.GetIntValue("rangeLower"),
                    RangeUpper = entry.Attributes.GetIntValue("rangeUpper"),
                    IsSingleValued = entry.Attributes.GetBoolValue("isSingleValued"),
                    IsInGlobalCatalog = entry.Attributes.GetBoolValue("isMemberOfPartialAttributeSet"),
                    Syntax = this.GetSyntax(entry.Attributes.GetStringValue("attributeSyntax"), entry.Attributes.GetIntValue("oMSyntax")
                            ?? 256, entry.Attributes.GetByteArrayValue("oMObjectClass")),
                    SchemaGuid = entry.Attributes.GetGuidValue("schemaIDGUID"),
                    AttributeSecurityGUID = entry.Attributes.GetGuidValue("attributeSecurityGUID"),
                    Description = entry.Attributes.GetStringValue("description"),
                    Name = entry.Attributes.GetStringValue("name"),
                    CommonName = entry.Attributes.GetStringValue("cn"),
                    LdapDisplayName = entry.Attributes.GetStringValue("lDAPDisplayName"),
                    LinkId = entry.Attributes.GetIntValue("linkID"),
                    SearchFlags = entry.Attributes.GetIntValue("searchFlags") ?? 0,
                    SystemFlags = entry.Attributes.GetIntValue("systemFlags") ?? 0,
                    SystemOnly = entry.Attributes.GetBoolValue("systemOnly")
                };
                if (!result.TryAdd(attribute.LdapDisplayName, attribute))
                {
                    this.logger.Warn("Attribute " + attribute.LdapDisplayName + " is already collected");
                }
            }
            if (!result.Any())
            {
                throw new SchemaAttrsLoadFailedException(domain.OperationalDc);
            }

            return result;
        }

        /// <summary>
        /// Wraps the three values in a Syntax and returns the adSyntax of the first table row that
        /// Syntax.Equals considers equal. If no row matches, it returns -1 cast to
        /// ActiveDirectorySyntax, which GetSyntaxAttributes will never match for any named syntax.
        /// </summary>
        private ActiveDirectorySyntax GetSyntax(string attributeSyntax, int oMSyntax, byte[] oMObjectClass)
        {
            var result = new Syntax
            {
                attributeSyntax = attributeSyntax,
                oMSyntax = oMSyntax,
                oMObjectClass = oMObjectClass
            };
            var match = Syntaxes.FirstOrDefault(a => a.Equals(result));
            return match == null ? unchecked((ActiveDirectorySyntax)(-1)) : match.adSyntax;
        }

        /// <summary>
        /// Searches the schema subtree for classSchema objects and keys them by lDAPDisplayName,
        /// ignoring case. An entry without objectClassCategory makes .Value throw, so the whole
        /// forest load fails rather than that one class being skipped. No classes at all also
        /// throws.
        /// </summary>
        private async Task<Dictionary<string, AdSchemaClassInfo>> LoadClassesAsync(AdDomain domain)
        {
            var result = new Dictionary<string, AdSchemaClassInfo>(StringComparer.OrdinalIgnoreCase);
            var searchRequest = new SearchRequest(
                domain.SchemaDn,
                "(&(objectClass=classSchema))",
                SearchScope.Subtree,
                ClassSchemaAttributes);
            foreach (var entry in await domain.Connection.SearchAllAsync(searchRequest, 2000))
            {
                var schemaClass = new AdSchemaClassInfo
                {
                    AdminDisplayName = entry.Attributes.GetStringValue("adminDisplayName"),
                    SchemaGuid = entry.Attributes.GetGuidValue("schemaIDGUID"),
                    Type = (SchemaClassType)entry.Attributes.GetIntValue("objectClassCategory").Value,
                    CommonName = entry.Attributes.GetStringValue("cn"),
                    Description = entry.Attributes.GetStringValue("description"),
                    IsDefunct = entry.Attributes.GetBoolValue("isDefunct"),
                    Oid = entry.Attributes.GetStringValue("governsID"),
                    Name = entry.Attributes.GetStringValue("name"),
                    LdapDisplayName = entry.Attributes.GetStringValue("lDAPDisplayName"),
                    SubClassOf = entry.Attributes.GetStringValue("subClassOf"),
                };
                // A duplicate is checked before the multi-valued lists are filled, so the first
                // class seen wins and the later copy is dropped without further work.
                if (result.ContainsKey(schemaClass.LdapDisplayName))
                {
                    this.logger.Warn("Class " + schemaClass.LdapDisplayName + " already collected");
                    continue;
                }
                // Each list joins the ordinary attribute with its system counterpart, so
                // properties defined either way are treated the same; possibleInferiors has no
                // system variant.
                schemaClass.AuxiliaryClasses.AddRange(MergeValues(entry, "auxiliaryClass", "systemAuxiliaryClass"));
                schemaClass.PossibleSuperiors.AddRange(MergeValues(entry, "possSuperiors", "systemPossSuperiors"));
                schemaClass.PossibleInferiors.AddRange(MergeValues(entry, "possibleInferiors"));
                schemaClass.MandatoryProperties.AddRange(MergeValues(entry, "mustContain", "systemMustContain"));
                schemaClass.OptionalProperties.AddRange(MergeValues(entry, "mayContain", "systemMayContain"));
                result.Add(schemaClass.LdapDisplayName, schemaClass);
            }
            if (!result.Any())
            {
                throw new SchemaClassesLoadFailedException(domain.OperationalDc);
            }

            return result;
        }

        /// <summary>
        /// Concatenates the string values of the given attributes in order, treating a missing
        /// attribute as empty, and drops exact duplicates. Example: mustContain ["a","b"] and
        /// systemMustContain ["b","c"] give "a","b","c". Distinct uses the default comparer, so
        /// values differing only in case are both kept.
        /// </summary>
        private static IEnumerable<string> MergeValues(SearchResultEntry entry, params string[] attrs)
        {
            return attrs.SelectMany(attr => entry.Attributes.GetStringValues(attr) ?? []).Distinct();
        }

        /// <summary>
        /// Reads only the CN=409 display specifier container of the configuration partition and
        /// keys entries by name, ignoring case, with the first entry kept on duplicates. An empty
        /// result throws, which fails the forest load.
        /// </summary>
        private async Task<Dictionary<string, AdDisplaySpecifierInfo>> LoadDisplaySpecifiersAsync(AdDomain domain)
        {
            var result = new Dictionary<string, AdDisplaySpecifierInfo>(StringComparer.OrdinalIgnoreCase);
            var request = new SearchRequest(
                $"CN=409,CN=DisplaySpecifiers,{domain.ConfigurationDn}",
                "(&(objectClass=displaySpecifier))",
                SearchScope.Subtree,
                DisplaySpecifierAttributes);
            foreach (var entry in await domain.Connection.SearchAllAsync(request, 2000))
            {
                var specifier = new AdDisplaySpecifierInfo
                {
                    Name = entry.Attributes.GetStringValue("name"),
                    ClassDisplayName = entry.Attributes.GetStringValue("classDisplayName")
                };
                specifier.AttributeDisplayNames.AddRange(MergeValues(entry, "attributeDisplayNames"));
                if (!result.TryAdd(specifier.Name, specifier))
                    this.logger.Warn($"Specifier for {specifier.Name} is already loaded");
            }
            if (!result.Any())
            {
                throw new SpecifiersLoadFailedException(domain.OperationalDc);
            }

            return result;
        }

        /// <summary>
        /// Collects extended rights from the configuration partition's Extended-Rights container.
        /// An entry whose rightsGuid does not parse as a Guid is silently skipped. Unlike the other
        /// loaders, an empty result is returned instead of thrown.
        /// </summary>
        private async Task<IEnumerable<AdSchemaPropertySet>> LoadPropertySetsAsync(AdDomain domain)
        {
            var result = new List<AdSchemaPropertySet>();
            var request = new SearchRequest($"CN=Extended-Rights,{domain.ConfigurationDn}",
               "(&(objectClass=controlAccessRight))", SearchScope.Subtree,
               new[] { "displayName", "rightsGuid" });
            foreach (SearchResultEntry entry in await domain.Connection.SearchAllAsync(request, 2000))
            {
                // rightsGuid is read as a string and parsed, so any format Guid.TryParse accepts
                // works, with or without braces.
                if (Guid.TryParse(entry.Attributes.GetStringValue("rightsGuid"), out var id))
                {
                    result.Add(new AdSchemaPropertySet { Id = id, Name = entry.Attributes.GetStringValue("displayName") });
                }
            }

            return result;
        }

        #endregion Methods
    }
}
