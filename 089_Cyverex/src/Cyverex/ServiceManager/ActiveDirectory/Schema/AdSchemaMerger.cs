/*
 * Collects raw Active Directory attribute, class, display specifier and property set records and
 * turns them into one linked AdSchema. The Add methods store records by name in case-insensitive
 * dictionaries. A repeated class name has its name lists unioned into the stored record, while a
 * repeated attribute or display specifier name keeps the first record. BuildSchema converts
 * display specifiers first, then attributes, then classes, because classes look up both. Name
 * references are then resolved into object references in a second pass. Each Add method and
 * BuildSchema take the same lock, so records can be added and the schema built from different
 * threads.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Ensure.That;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal sealed class AdSchemaMerger
    {
        /// <summary>
        /// Display specifier names are a class name plus this suffix; cutting it off, ignoring
        /// case, gives the class the specifier describes, so user-Display maps to user.
        /// </summary>
        private const string DisplaySpecifierNameSuffix = "-Display";

        private readonly ILog logger;
        /// <summary>
        /// Guards the five record stores below; taken by every Add method and by BuildSchema.
        /// </summary>
        private readonly object locker = new();
        /// <summary>
        /// Keyed by LDAP display name ignoring case, so cn and CN are one entry.
        /// </summary>
        private readonly Dictionary<string, AdSchemaAttributeInfo> attributeInfos = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AdSchemaClassInfo> classInfos = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the specifier's own Name, suffix included.
        /// </summary>
        private readonly Dictionary<string, AdDisplaySpecifierInfo> displaySpecifiers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by property set Id; its Values are handed to AdSchema as they are.
        /// </summary>
        private Dictionary<Guid, AdSchemaPropertySet> propertySets = new();

        internal AdSchemaMerger(ILog logger)
        {
            // Ensure.That throws ArgumentNullException on a null logger, so every later log call
            // has a logger.
            EnsureArg.IsNotNull(logger);
            this.logger = logger;
        }

        public void AddAttributeInfo(AdSchemaAttributeInfo attributeInfo)
        {
            EnsureArg.IsNotNull(attributeInfo);

            lock (locker)
            {
                // MergeAttributes returns the stored record unchanged, so the first attribute
                // added under a name is the one kept.
                if (attributeInfos.TryGetValue(attributeInfo.LdapDisplayName, out var existingAttribute))
                {
                    var newAttributeInfo = MergeAttributes(existingAttribute, attributeInfo);
                    attributeInfos[newAttributeInfo.LdapDisplayName] = newAttributeInfo;
                    return;
                }

                attributeInfos.Add(attributeInfo.LdapDisplayName, attributeInfo);
            }
        }

        public void AddClassInfo(AdSchemaClassInfo classInfo)
        {
            EnsureArg.IsNotNull(classInfo);

            lock (locker)
            {
                // MergeClasses edits the stored record in place, so its return value need not be
                // written back.
                if (classInfos.TryGetValue(classInfo.LdapDisplayName, out var existingClass))
                {
                    _ = MergeClasses(existingClass, classInfo);
                    return;
                }

                classInfos.Add(classInfo.LdapDisplayName, classInfo);
            }
        }

        public void AddDisplaySpecifierInfo(AdDisplaySpecifierInfo displaySpecifierInfo)
        {
            EnsureArg.IsNotNull(displaySpecifierInfo);

            lock (locker)
            {
                // MergeDisplaySpecifiers returns the stored record, so a later specifier with the
                // same name is dropped.
                if (displaySpecifiers.TryGetValue(displaySpecifierInfo.Name, out var existingDisplay))
                {
                    _ = MergeDisplaySpecifiers(existingDisplay, displaySpecifierInfo);
                    return;
                }

                displaySpecifiers.Add(displaySpecifierInfo.Name, displaySpecifierInfo);
            }
        }

        public void AddPropertySets(IEnumerable<AdSchemaPropertySet> propertySets)
        {
            lock (locker)
            {
                foreach (var pset in propertySets)
                {
                    // The first set seen for an Id is kept; a repeated Id is skipped without a
                    // warning.
                    _ = this.propertySets.TryAdd(pset.Id, pset);
                }
            }
        }

        public AdSchema BuildSchema()
        {
            lock (locker)
            {
                // Display specifiers and attributes are built before classes, since BuildClasses
                // attaches the specifiers and points class property lists at the attributes.
                var defaultDisplaySpecifier = BuildDefaultDisplay();
                var displaySpecifiersMap = BuildDisplaySpecifiers();
                var attributesMap = BuildAttributes();
                var classesMap = BuildClasses(attributesMap, displaySpecifiersMap, defaultDisplaySpecifier);

                // If either map is empty the caller gets AdSchema.Empty, even when the other map
                // or the property sets hold data.
                return !attributesMap.Any() || !classesMap.Any() ? AdSchema.Empty : new AdSchema(attributesMap, classesMap, propertySets.Values);
            }
        }

        private AdSchemaAttributeInfo MergeAttributes(AdSchemaAttributeInfo existingAttribute, AdSchemaAttributeInfo newAttribute)
        {
            return existingAttribute;
        }

        private AdSchemaClassInfo MergeClasses(AdSchemaClassInfo existingClass, AdSchemaClassInfo newClass)
        {
            // Union ignoring case: the existing items come first, and DistinctBy on the lowercased
            // name keeps the first spelling, so [cn, Name] and [name, mail] give [cn, Name, mail].
            List<string> Merge(List<string> ec, List<string> nc) => ec.Concat(nc).DistinctBy(a => a.ToLower()).ToList();

            existingClass.AuxiliaryClasses = Merge(existingClass.AuxiliaryClasses, newClass.AuxiliaryClasses);
            existingClass.PossibleSuperiors = Merge(existingClass.PossibleSuperiors, newClass.PossibleSuperiors);
            existingClass.PossibleInferiors = Merge(existingClass.PossibleInferiors, newClass.PossibleInferiors);
            existingClass.MandatoryProperties = Merge(existingClass.MandatoryProperties, newClass.MandatoryProperties);
            // Drops any optional name that is mandatory after the merge, so a property that is
            // mandatory in one record and optional in another ends up only mandatory.
            existingClass.OptionalProperties = Merge(existingClass.OptionalProperties, newClass.OptionalProperties)
                .Where(o => !existingClass.MandatoryProperties.Any(m => m.Equals(o, StringComparison.OrdinalIgnoreCase))).ToList();

            return existingClass;
        }

        private AdDisplaySpecifierInfo MergeDisplaySpecifiers(AdDisplaySpecifierInfo existingDisplaySpecifier, AdDisplaySpecifierInfo newDisplaySpecifier)
        {
            return existingDisplaySpecifier;
        }

        /// <summary>
        /// Converts each stored attribute into an AdSchemaAttribute keyed by its escaped LDAP name.
        /// It records the name of each linked attribute's partner, then sets Link once every
        /// attribute exists.
        /// </summary>
        private Dictionary<string, AdSchemaAttribute> BuildAttributes()
        {
            var attributes = new Dictionary<string, AdSchemaAttribute>(StringComparer.OrdinalIgnoreCase);
            var attributesLinkMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var srcAttr in attributeInfos.Values)
            {
                var ldapDisplayName = srcAttr.LdapDisplayName.EscapeLdapName();

                var attr = new AdSchemaAttribute
                {
                    CommonName = srcAttr.CommonName,
                    Name = srcAttr.Name,
                    Description = srcAttr.Description,
                    SchemaGuid = srcAttr.SchemaGuid,
                    IsSingleValued = srcAttr.IsSingleValued,
                    IsInGlobalCatalog = srcAttr.IsInGlobalCatalog,
                    Syntax = srcAttr.Syntax,
                    RangeLower = srcAttr.RangeLower,
                    RangeUpper = srcAttr.RangeUpper,
                    LdapDisplayName = ldapDisplayName,
                    SearchFlags = (AdSearchFlags)srcAttr.SearchFlags,
                    SystemFlags = (AdSystemFlags)srcAttr.SystemFlags,
                    SystemOnly = srcAttr.SystemOnly,
                    AdminDisplayName = srcAttr.AdminDisplayName
                };

                // If an escaped name matches one already added, the later attribute is skipped and
                // never linked.
                if (!attributes.TryAdd(attr.LdapDisplayName, attr))
                {
                    logger.Warn("Class " + attr.LdapDisplayName + " is already collected");
                    continue;
                }

                // Only attributes with a link ID take part in linking.
                if (!srcAttr.LinkId.HasValue)
                {
                    continue;
                }

                // Attributes of DN-with-binary or DN-with-string syntax stay in the map but get no
                // Link.
                if (srcAttr.Syntax == ActiveDirectorySyntax.DNWithBinary || srcAttr.Syntax == ActiveDirectorySyntax.DNWithString)
                {
                    logger.Info($"Skipping link for syntax {srcAttr.Syntax} Name: {srcAttr.Name}");
                    continue;
                }

                //https://social.technet.microsoft.com/Forums/en-US/3f700d7c-f21d-4df9-b765-66fe7fedac69/how-to-use-linkid-and-reverselinkid-in-active-directory?forum=winserverDS
                // Strip the low bit off the link ID and add it to the unmasked bit twice.
                //
                //      This will give us either a forward or back-link.  If
                //      the resulting link is even, then this is a forward
                //      link. If odd, then this is a back-link.  Finally, the
                //      linked attribute we are searching for will be the next
                //      LinkID up.  If we have been given the forward link,
                //      then the back link will be it's LinkID + 1; if we have
                //      found a back link, then the forward link will be it's
                //      LinkID - 1.

                var linkId = (srcAttr.LinkId + 1) - (2 * (srcAttr.LinkId % 2));
                // Worked numbers for linkId: 2 gives 2+1-0 = 3 and 3 gives 3+1-2 = 2, so each half
                // of a pair finds the other. The search scans all raw attributes, and the first
                // match is used.
                var srcRefAttr = attributeInfos.Values.FirstOrDefault(a => a.LinkId == linkId);
                if (srcRefAttr != null)
                {
                    // Each half of a pair records its own partner, so a forward/back pair yields
                    // two entries and Link is set in both directions.
                    if (!attributesLinkMap.TryAdd(ldapDisplayName, srcRefAttr.LdapDisplayName.EscapeLdapName()))
                    {
                        logger.Warn("Linked attribute " + ldapDisplayName + " is already collected. Pair: " + srcRefAttr.LdapDisplayName);
                    }
                }
                else
                {
                    logger.WarnFormat("Linked attribute not found. {0}:{1}->{2}", ldapDisplayName, srcAttr.LinkId, linkId);
                }
            }

            // Runs after the loop because a partner may be converted later than the attribute that
            // names it.
            BuildRef(attributes, attributesLinkMap, (s, t) => s.Link = t);

            return attributes;
        }

        private Dictionary<string, AdSchemaClass> BuildClasses(
            Dictionary<string, AdSchemaAttribute> attributes,
            Dictionary<string, AdDisplaySpecifier> displaySpecifiers,
            AdDisplaySpecifier defaultDisplay)
        {
            // Each map below holds unresolved names per class, keyed by escaped class name;
            // BuildRef and BuildRefCollection turn them into object references after every class
            // exists.
            var classes = new Dictionary<string, AdSchemaClass>(StringComparer.OrdinalIgnoreCase);
            var classesLinkMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var auxiliaryClassesMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var possibleSuperiorsMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var possibleInferiorsMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var optionalAttributesMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var mandatoryAttributesMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var srcClass in classInfos.Values)
            {
                var ldapDisplayName = srcClass.LdapDisplayName.EscapeLdapName();

                // A class without its own specifier shares the default one, which is null when no
                // default-Display record was added.
                if (!displaySpecifiers.TryGetValue(ldapDisplayName, out var displaySpecifier))
                {
                    displaySpecifier = defaultDisplay;
                }

                var srcCl = new AdSchemaClass
                {
                    CommonName = srcClass.CommonName,
                    Name = srcClass.Name,
                    LdapDisplayName = ldapDisplayName,
                    Description = srcClass.Description,
                    SchemaGuid = srcClass.SchemaGuid,
                    Type = srcClass.Type,
                    IsDefunct = srcClass.IsDefunct,
                    Oid = srcClass.Oid,
                    AdminDisplayName = srcClass.AdminDisplayName,
                    DisplaySpecifier = displaySpecifier
                };

                // A class whose escaped name is already taken is skipped with all its references.
                if (!classes.TryAdd(srcCl.LdapDisplayName, srcCl))
                {
                    logger.Warn("Class " + srcCl.LdapDisplayName + " is already collected");
                    continue;
                }

                // The parent is stored only as a name here, because the parent class may not have
                // been converted yet.
                if (!string.IsNullOrWhiteSpace(srcClass.SubClassOf))
                {
                    if (!classesLinkMap.TryAdd(ldapDisplayName, srcClass.SubClassOf.EscapeLdapName()))
                    {
                        logger.Warn("Sub-Class " + ldapDisplayName + " is already collected");
                    }
                }

                // Referenced names are escaped the same way as the keys, so the later lookups in
                // classes and attributes can match.
                if (!auxiliaryClassesMap.TryAdd(ldapDisplayName, srcClass.AuxiliaryClasses.EscapeLdapNames()))
                {
                    logger.Warn("Aux-Class " + ldapDisplayName + " is already collected");
                }

                if (!possibleSuperiorsMap.TryAdd(ldapDisplayName, srcClass.PossibleSuperiors.EscapeLdapNames()))
                {
                    logger.Warn("Super-Class " + ldapDisplayName + " is already collected");
                }

                if (!possibleInferiorsMap.TryAdd(ldapDisplayName, srcClass.PossibleInferiors.EscapeLdapNames()))
                {
                    logger.Warn("Inferior-Class " + ldapDisplayName + " is already collected");
                }

                if (!optionalAttributesMap.TryAdd(ldapDisplayName, srcClass.OptionalProperties.EscapeLdapNames()))
                {
                    logger.Warn("Optional attr " + ldapDisplayName + " is already collected");
                }

                if (!mandatoryAttributesMap.TryAdd(ldapDisplayName, srcClass.MandatoryProperties.EscapeLdapNames()))
                {
                    logger.Warn("Mandatory attr " + ldapDisplayName + " is already collected");
                }
            }

            // SubClassOf and the three class lists resolve against classes, and the mandatory and
            // optional lists resolve against attributes. Any name without a match is logged and
            // left out.
            BuildRef(classes, classesLinkMap, (s, t) => s.SubClassOf = t);
            BuildRefCollection(classes, classes, auxiliaryClassesMap, c => c.AuxiliaryClasses);
            BuildRefCollection(classes, classes, possibleSuperiorsMap, c => c.PossibleSuperiors);
            BuildRefCollection(classes, classes, possibleInferiorsMap, c => c.PossibleInferiors);
            BuildRefCollection(classes, attributes, mandatoryAttributesMap, c => c.MandatoryProperties);
            BuildRefCollection(classes, attributes, optionalAttributesMap, c => c.OptionalProperties);

            return classes;
        }

        /// <summary>
        /// For each source-to-target name pair, looks up both objects in the same map and calls
        /// setTargetRef. A pair with either side missing is logged and skipped, so the source keeps
        /// its previous reference.
        /// </summary>
        private void BuildRef<T>(Dictionary<string, T> allObjects, Dictionary<string, string> links, Action<T, T> setTargetRef)
        {
            foreach (var link in links)
            {
                allObjects.TryGetValue(link.Value, out var targetObj);
                allObjects.TryGetValue(link.Key, out var sourceObj);

                var hasSevereErrors = false;
                if (sourceObj == null)
                {
                    logger.WarnFormat("[AdSchemaMerge]: Source object not found: {0}", link.Key);
                    hasSevereErrors = true;
                }

                if (targetObj == null)
                {
                    logger.WarnFormat("[AdSchemaMerge]: Target object not found: {0}", link.Value);
                    hasSevereErrors = true;
                }

                if (hasSevereErrors)
                {
                    continue;
                }

                setTargetRef(sourceObj, targetObj);
            }
        }

        /// <summary>
        /// Appends each found target object to the list that getTargetCollection returns for the
        /// source, in the order of the name list. That list must already exist on the object, since
        /// the method only adds to it.
        /// </summary>
        private void BuildRefCollection<T, V>(Dictionary<string, T> srcCollection, Dictionary<string, V> tgtCollection, Dictionary<string, List<string>> links, Func<T, List<V>> getTargetCollection)
        {
            foreach (var link in links)
            {
                srcCollection.TryGetValue(link.Key, out var sourceObj);
                if (sourceObj == null)
                {
                    logger.WarnFormat("[AdSchemaMerge]: Source object not found: {0}", link.Key);
                    continue;
                }

                foreach (var targetKey in link.Value)
                {
                    tgtCollection.TryGetValue(targetKey, out var targetObj);
                    if (targetObj == null)
                    {
                        logger.WarnFormat("[AdSchemaMerge]: Target object not found: {0}", targetKey);
                        // A missing target is skipped on its own, so the source still gets every
                        // target that was found.
                        continue;
                    }

                    var sourceCollection = getTargetCollection(sourceObj);
                    sourceCollection.Add(targetObj);
                }
            }
        }

        /// <summary>
        /// Uses the record named default-Display (any case) as the fallback for classes without
        /// their own specifier; unlike BuildDisplaySpecifiers it leaves ClassDisplayName unset.
        /// </summary>
        private AdDisplaySpecifier BuildDefaultDisplay()
        {
            if (!displaySpecifiers.TryGetValue("default-Display", out var specDisplay))
            {
                return null;
            }

            // [..^n] drops the last n characters: default-Display minus the 8-character suffix
            // gives default.
            var defaultClassName = specDisplay.Name.EndsWith(DisplaySpecifierNameSuffix, StringComparison.OrdinalIgnoreCase) ? specDisplay.Name[..^DisplaySpecifierNameSuffix.Length] : specDisplay.Name;
            defaultClassName = defaultClassName.EscapeLdapName();

            return new AdDisplaySpecifier
            {
                Name = specDisplay.Name,
                ClassName = defaultClassName,
                AttributeDisplayNames = BuildAttributeDisplayNames(specDisplay.AttributeDisplayNames)
            };
        }

        /// <summary>
        /// Converts every stored specifier and keys it by escaped class name, the key BuildClasses
        /// looks up. The default-Display record is also included here, under default.
        /// </summary>
        private Dictionary<string, AdDisplaySpecifier> BuildDisplaySpecifiers()
        {
            var allDisplays = new Dictionary<string, AdDisplaySpecifier>(StringComparer.OrdinalIgnoreCase);

            foreach (var specDisplay in displaySpecifiers.Values)
            {
                var className = specDisplay.Name.EndsWith(DisplaySpecifierNameSuffix, StringComparison.OrdinalIgnoreCase) ? specDisplay.Name[..^DisplaySpecifierNameSuffix.Length] : specDisplay.Name;
                className = className.EscapeLdapName();

                var displaySpecifier = new AdDisplaySpecifier
                {
                    Name = specDisplay.Name,
                    ClassName = className,
                    ClassDisplayName = specDisplay.ClassDisplayName,
                    AttributeDisplayNames = BuildAttributeDisplayNames(specDisplay.AttributeDisplayNames)
                };

                // Two names that reduce to one class name, such as user-Display and user, keep
                // only one specifier.
                if (!allDisplays.TryAdd(className, displaySpecifier))
                {
                    logger.Warn("Specifier for class " + className + " is already added");
                }
            }

            return allDisplays;
        }

        /// <summary>
        /// Parses values of the form attribute,display name into a case-insensitive map, so cn,Name
        /// gives cn mapped to Name.
        /// </summary>
        private Dictionary<string, string> BuildAttributeDisplayNames(IEnumerable<string> rawValues)
        {
            var resultMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawVal in rawValues)
            {
                // Empty pieces are removed, so cn,,Name still has two parts, while a display name
                // that contains a comma gives three parts and is rejected.
                var v = rawVal.Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (v?.Length != 2)
                {
                    logger.WarnFormat("Incorrect display specifier format: {0}", rawVal);
                    continue;
                }

                // The first display name given for an attribute is kept.
                if (!resultMap.TryAdd(v[0], v[1]))
                {
                    logger.Warn("Specifier for attribute " + rawVal + " display name is already added");
                }
            }

            return resultMap;
        }
    }
}
