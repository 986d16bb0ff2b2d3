/*
 * Walks a Group Policy report object graph by reflection and turns each recognised setting object
 * into a gpoPolicySetting. The constructor fills two lookup tables keyed by report type name.
 * Context handlers derive a new Context for a node and everything beneath it. Setting converters
 * produce one result for each object they match. ConvertFromGpoReport seeds the root Context with
 * domain data and hands the report to EnumerateProperties, which recurses through public
 * properties, fields and collection items, cloning Context on the way down so scope, path,
 * extension and parent data reach only the subtree that set them.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Security.Principal;
using System.Xml;
using static Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils.ReflectionUtils;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    /// <summary>
    /// Converts GPO report objects into <see cref="gpoPolicySetting"/> instances.
    /// </summary>
    internal class GpoSettingsConverter : IGpoSettingsConverter
    {
        private readonly log4net.ILog _log;
        /// <summary>
        /// Setting converters keyed by report type name. Each instance is created once here and
        /// reused for every node and every report this object converts.
        /// </summary>
        private Dictionary<string, IGpoSettingConverter> settingsHandlers = new Dictionary<string, IGpoSettingConverter>();
        /// <summary>
        /// Context handlers keyed by report type name. Each takes the node, the property name it
        /// was reached through and the inherited context, and returns the context its subtree
        /// should use.
        /// </summary>
        private Dictionary<string, Func<object, string, Context, Context>> contextHandlers = new Dictionary<string, Func<object,string, Context, Context>>();

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="log">The global logger</param>
        public GpoSettingsConverter(log4net.ILog log,
                                    ISecurityDescriptorConverter sdConverter,
                                    IJsonSerializer jsonSerializer,
                                    ILookupService lookupService,
                                    IAdDomainManager domainManager)
        {

            _log = log;

            // Context handlers run on entry to a matching node, before the converter lookup. Each
            // one returns a clone, so what it changes is seen only by that node and its
            // descendants, not by its siblings.
            contextHandlers["GPO"] = OnGPO;
            contextHandlers["GPOUserOrComputerConfig"] = OnGPOUserOrComputerConfig;
            contextHandlers["GPOExtensionData"] = OnGPOExtensionData;
            contextHandlers["SystemCertificate"] = OnSystemCertificateContext;
            contextHandlers["SystemCertificate"] = OnSystemCertificateContext;
            contextHandlers["RuleCollection"] = OnRuleCollectionContext;
            contextHandlers["RegistryCollectionGPOSetting"] = OnRegistryCollectionGPOSetting;

            // Keys are compared with a type's FullName first and then its simple Name. Because
            // every key here is a simple name, any report type with that name in the accepted
            // namespaces is matched.
            settingsHandlers["AccountPolicy"] = new AccountPolicyConverter();
            settingsHandlers["LocalPoliciesAudit"] = new LocalPoliciesAuditConverter();
            settingsHandlers["LocalPoliciesUserRightsAssignment"] = new UserRightsAssignmentConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["LocalPoliciesSecurityOptions"] = new LocalPoliciesSecurityOptionsConverter();
            settingsHandlers["SecurityEventLog"] = new SecurityEventLogConverter();
            settingsHandlers["RestrictedGroups"] = new RestrictedGroupsConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["SystemServices"] = new SystemServicesConverter();
            settingsHandlers["SecurityFile"] = new SecurityFileConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["SecurityRegistry"] = new SecurityRegistryConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["ScriptSetting"] = new ScriptSettingConverter();
            settingsHandlers["ScriptsConfig"] = new ScriptConfigConverter();
            settingsHandlers["PolicyElement"] = new AdmPolicyElementConverter(log, jsonSerializer);
            settingsHandlers["RegistrySetting"] = new RegistrySettingConverter(log);
            settingsHandlers["AutoEnrollmentSettings"] = new AutoEnrollmentSettingsConverter();
            settingsHandlers["CertificateSettingsStores"] = new CertificateSettingsStoresConverter();
            settingsHandlers["CertificateSettingsTrustedPublishers"] = new CertificateSettingsTrustedPublishersConverter();
            settingsHandlers["CertificateSettingsNetworkRetrieval"] = new CertificateSettingsNetworkRetrievalConverter();
            settingsHandlers["CertificateSettingsRevocation"] = new CertificateSettingsRevocationConverter();
            settingsHandlers["KeyRoamingSettings"] = new KeyRoamingSettingsConverter();
            settingsHandlers["EFSSettings"] = new EFSSettingsConverter();
            settingsHandlers["EFSRecoveryAgent"] = new EFSRecoveryAgentConverter();
            settingsHandlers["AutomaticCertificate"] = new AutomaticCertificateConverter();
            settingsHandlers["RootCertificate"] = new RootCertificateConverter();
            settingsHandlers["CertificateTrustList"] = new CertificateTrustListConverter();
            settingsHandlers["SystemCertificate"] = new SystemCertificateConverter();
            settingsHandlers["AuditSetting"] = new AuditSettingConverter();
            settingsHandlers["GlobalSaclSetting"] = new GlobalSaclSettingConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["SoftwareRestrictionGeneralProperties"] = new SoftwareRestrictionGeneralPropertiesConverter();
            settingsHandlers["InternetZoneRule"] = new InternetZoneRuleConverter();
            settingsHandlers["CertificateRule"] = new CertificateRuleConverter();
            settingsHandlers["PathRule"] = new PathRuleConverter();
            settingsHandlers["HashRule"] = new HashRuleConverter();
            settingsHandlers["EnvironmentVariablesGPOSetting"] = new EnvironmentVariablesPreferenceConverter(log, jsonSerializer);
            settingsHandlers["FolderGPOSetting"] = new FolderPreferenceConverter(log, jsonSerializer);
            settingsHandlers["FilesGPOSetting"] = new FilePreferenceConverter(log, jsonSerializer);
            settingsHandlers["IniFileGPOSetting"] = new IniFilePreferenceConverter(log, jsonSerializer);
            settingsHandlers["NetworkShareGPOSetting"] = new NetSharePreferenceConverter(log, jsonSerializer);
            settingsHandlers["RegistryGPOSetting"] = new RegistryPreferenceConverter(log, jsonSerializer);
            settingsHandlers["ShortcutGPOSetting"] = new ShortcutPreferenceConverter(log, jsonSerializer);
            settingsHandlers["DevicesGPOSetting"] = new DevicePreferenceConverter(log, jsonSerializer); 
            settingsHandlers["DataSourcesGPOSetting"] = new DataSourcePreferenceConverter(log, jsonSerializer);
            settingsHandlers["FileTypeOptionsGPOSetting"] = new FolderOptionsPreferenceConverter(log, jsonSerializer);
            settingsHandlers["OpenWithOptionsGPOSetting"] = new OpenWithPreferenceConverter(log, jsonSerializer); 
            settingsHandlers["GlobalFolderOptionsGPOSetting"] = new GlobalFolderOptionsPreferenceConverter(log, jsonSerializer);
            // Both folder-options variants share one converter class, with a separate instance
            // registered under each key.
            settingsHandlers["GlobalFolderOptionsVistaGPOSetting"] = new GlobalFolderOptionsPreferenceConverter(log, jsonSerializer);
            settingsHandlers["ScheduledTasksGPOSetting"] = new ScheduledTasksPreferenceConverter(log, jsonSerializer);
            // Immediate tasks reuse the scheduled-task converter class, and the V2 pair below does
            // the same with the V2 converter.
            settingsHandlers["ImmediateTaskGPOSetting"] = new ScheduledTasksPreferenceConverter(log, jsonSerializer);
            settingsHandlers["ScheduledTasksV2GPOSetting"] = new ScheduledTasksV2PreferenceConverter(log, jsonSerializer);
            settingsHandlers["ImmediateTaskV2GPOSetting"] = new ScheduledTasksV2PreferenceConverter(log, jsonSerializer);
            // The local, port and shared printer types each get their own instance of the same
            // printer converter class.
            settingsHandlers["LocalPrinterGPOSetting"] = new PrinterPreferenceConverter(log, jsonSerializer);
            settingsHandlers["PortPrinterGPOSetting"] = new PrinterPreferenceConverter(log, jsonSerializer);
            settingsHandlers["SharedPrinterGPOSetting"] = new PrinterPreferenceConverter(log, jsonSerializer);
            settingsHandlers["PowerPlanGPOSetting"] = new GlobalPowerOptionPreferenceConverter(log, jsonSerializer);
            settingsHandlers["PowerOptionGPOSetting"] = new GlobalPowerOptionsLegacyXPPreferenceConverter(log, jsonSerializer);
            settingsHandlers["PowerSchemeGPOSetting"] = new PowerSchemeLegacyXPPreferenceConverter(log, jsonSerializer);
            settingsHandlers["RegionalOptionsGPOSetting"] = new RegionalOptionsPreferenceConverter(log, jsonSerializer);
            settingsHandlers["ServiceGPOSetting"] = new ServicesPreferenceConverter(log, jsonSerializer);
            // Every Internet settings variant, including the unversioned one, maps to the same IE
            // converter class.
            settingsHandlers["InternetGPOSettingIE10"] = new IEPreferenceConverter(log, jsonSerializer);
            settingsHandlers["InternetGPOSettingIE8"] = new IEPreferenceConverter(log, jsonSerializer);
            settingsHandlers["InternetGPOSettingIE7"] = new IEPreferenceConverter(log, jsonSerializer);
            settingsHandlers["InternetGPOSetting"] = new IEPreferenceConverter(log, jsonSerializer);
            settingsHandlers["NetworkOptionGPOSetting"] = new NetworkOptionsPreferenceConverter(log, jsonSerializer);
            settingsHandlers["DialupOptionGPOSetting"] = new NetworkOptionsPreferenceConverter(log, jsonSerializer);                                  
            settingsHandlers["LocalUserGPOSetting"] = new LocalUserPreferenceConverter(log, jsonSerializer);
            settingsHandlers["LocalGroupGPOSetting"] = new LocalGroupPreferenceConverter(log, jsonSerializer);
            settingsHandlers["StartMenuGPOSettingVista"] = new StartMenuPreferenceConverter(log, jsonSerializer);
            settingsHandlers["DriveMapGPOSetting"] = new DriveMapPreferenceConverter(log, jsonSerializer);
            // Firewall and connection-security rule types are converted per rule. Their enclosing
            // rule collections pass through OnRuleCollectionContext, so ParentObject holds the
            // collection by the time these converters run.
            settingsHandlers["FirewallRule"] = new FirewallRuleConverter();
            settingsHandlers["GlobalSettings"] = new FirewallGlobalSettingsConverter();
            settingsHandlers["ConnectionSecurityRule"] = new ConnectionSecurityRuleConverter();
            settingsHandlers["PerProfileSettings"] = new FirewallProfileSettingsConverter();
            settingsHandlers["ConnectionSecurityAuthenticationSet"] = new FirewallConnectionSecurityConverter(log, jsonSerializer);
            settingsHandlers["ConnectionSecurityPhase1CryptographicSet"] = new FirewallConnectionSecurityCryptoPhase1Converter(log, jsonSerializer);
            settingsHandlers["ConnectionSecurityPhase2CryptographicSet"] = new FirewallConnectionSecurityCryptoPhase2Converter(log, jsonSerializer);
            settingsHandlers["TracingSettings"] = new NapTracingConverter();
            settingsHandlers["EnforcementClientSettings"] = new NapEnforcementConverter();
            settingsHandlers["UISettings"] = new NapUIConverter();
            settingsHandlers["HraRequestPolicySettings"] = new NapHraRequestPolicyConverter();
            settingsHandlers["TrustedServerGroupSettings"] = new NapTrustedServerGroupConverter(jsonSerializer);
            settingsHandlers["CapSettings"] = new CentralAccessPolicyConverter();
            settingsHandlers["NrptGlobalSetting"] = new NrptGlobalSettingConverter();
            settingsHandlers["NrptRuleSetting"] = new NrptRuleSettingConverter();
            settingsHandlers["QoSTCPAutoTuningSetting"] = new EQoSAdvancedSettingsConverter();

            settingsHandlers["QoSPolicy"] = new QoSPolicyConverter();  
            settingsHandlers["FileHashRule"] = new FileHashRuleConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["FilePathRule"] = new FilePathRuleConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["FilePublisherRule"] = new FilePublisherRuleConverter(log, sdConverter, jsonSerializer);
            settingsHandlers["EnforcementMode"] = new EnforcementModeConverter();

            settingsHandlers["InternetExplorerSettings"] = new InternetExplorerSettingsConverter(log, jsonSerializer);

            settingsHandlers["RemoteInstallationSettings"] = new RemoteInstallationSettingsConverter(log, jsonSerializer);
            // This converter is the only one in this table that receives the lookup service and
            // the domain manager.
            settingsHandlers["IPSecuritySetting"] = new IPSecSettingsConverter(lookupService, domainManager);
            
            settingsHandlers["LanPolicy"] = new LanPolicyConverter(log, jsonSerializer);
            
            settingsHandlers["WLanPolicy"] = new WLanPolicyConverter(log, jsonSerializer);

        }

        /// <summary>
        /// Unwraps and yields <see cref="gpoPolicySetting"/> instances from a GPO report.
        /// </summary>
        /// <param name="report">The GPO report instance.</param>
        /// <returns></returns>
        public IEnumerable<gpoPolicySetting> ConvertFromGpoReport(object report, string domainId, string domainSid = null)
        {
            // ResourseAssembly is the assembly that defines the report's type, or null when report
            // is null. A null report yields an empty sequence.
            var context = new Context
            {
                DomainId = domainId,
                ResourseAssembly = report?.GetType().Assembly
            };

            // This method is not an iterator, so the SID string is parsed when the method is
            // called. A malformed value makes the SecurityIdentifier constructor throw
            // immediately, not during enumeration. A null or empty value leaves DomainSid null.
            if (!string.IsNullOrEmpty(domainSid))
                context.DomainSid = new SecurityIdentifier(domainSid);
          
            // The returned sequence is lazy: the report is traversed, and converters run, only as
            // the caller enumerates it.
            return EnumerateProperties(report, "", context);
        }

        /// <summary>
        /// Attempts to get a <see cref="IGpoSettingConverter"/> implementation by input type or name.
        /// </summary>
        /// <param name="type">The type instance to lookup.</param>
        /// <param name="converter">The output converter instance.</param>
        /// <returns></returns>
        private bool TryGetHandler(Type type, out IGpoSettingConverter converter)
        {
            // A FullName key would win over a simple-name key for the same type. The simple Name
            // is the fallback.
            return settingsHandlers.TryGetValue(type.FullName, out converter)
                   || settingsHandlers.TryGetValue(type.Name, out converter);
        }

        /// <summary>
        /// Enumerates all properties in the supplied GPO setting and converts any known <see cref="IGpoSettingConverter"/>s.
        /// </summary>
        /// <param name="input">The top-level GPO policy setting.</param>
        /// <param name="name">The GPO policy element property name.</param>
        /// <param name="context">GPO conversion context</param>
        /// <returns></returns>
        private IEnumerable<gpoPolicySetting> EnumerateProperties(object input, string name, Context context)
        {
            // Only objects whose runtime type lives under one of the two report namespaces are
            // visited. Strings, primitives and other framework values produce nothing, which also
            // ends the recursion.
            if (input != null && (input.GetType().Namespace.StartsWith("Microsoft.GroupPolicy.Reporting") || input.GetType().Namespace.StartsWith("MsGpo.Reporting")))
            {
                // The handler is looked up on the runtime type, FullName first. The context it
                // returns replaces the local one for this node and all its children.
                if (contextHandlers.TryGetValue(input.GetType().FullName, out var handler) || contextHandlers.TryGetValue(input.GetType().Name, out handler)) 
                    context = handler(input, name, context);

                // When the node's own runtime type has a converter, the whole node becomes one
                // setting and its members are not visited.
                if (TryGetHandler(input.GetType(), out var converter))
                {
                    // PropertyName is set just before the converter reads it. Clone does not copy
                    // this value, so each converter sees the name of the member that led to the
                    // object. For the root report this is the empty string.
                    context.PropertyName = name;
                    yield return converter.ConvertPolicySetting(input, context);
                }
                else
                {
                    // Public instance properties are walked first and public instance fields
                    // second, each in the order reflection returns them.
                    foreach (var prop in input.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        // Null member values are skipped, so absent optional report sections
                        // produce nothing.
                        var propVal = prop.GetValue(input);
                        if (propVal == null)
                            continue;

                        // Strings are excluded because they are enumerable as characters. Each
                        // item of a real collection is recursed with the collection's member name,
                        // so a handler keyed on that name still sees it. Each item is also checked
                        // against the namespace and handler tables by its own runtime type.
                        if (propVal is System.Collections.IEnumerable converted && !(propVal is string))
                        {
                            foreach (var item in converted)
                            {
                                // Every item receives the same parent context object. This is
                                // sound because handlers clone, and PropertyName is rewritten
                                // before each conversion.
                                foreach (var setting in EnumerateProperties(item, prop.Name, context))
                                {
                                    yield return setting;
                                }
                            }
                        }
                        else if (TryGetHandler(prop.PropertyType, out converter))
                        {
                            // Here the match is on the member's declared type, not the value's
                            // runtime type. A value whose declared type is unregistered falls
                            // through to the recursive call, where its runtime type gets a second
                            // chance to match.
                            context.PropertyName = prop.Name;
                            yield return converter.ConvertPolicySetting(propVal, context);
                        }
                        else
                        {
                            // This recursion on a single nested report object passes the member
                            // name down, for example so that OnGPOUserOrComputerConfig can read
                            // the scope from it.
                            foreach (var setting in EnumerateProperties(propVal, prop.Name, context))
                            {
                                yield return setting;
                            }
                        }
                    }

                    // Fields follow the same rules as properties: collections are expanded item by
                    // item, a registered declared type is converted directly, and anything else is
                    // recursed into.
                    foreach (var field in input.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        var fieldVal = field.GetValue(input);
                        if (fieldVal == null)
                            continue;

                        if (fieldVal is System.Collections.IEnumerable converted && !(fieldVal is string))
                        {
                            foreach (var item in converted)
                            {
                                foreach (var setting in EnumerateProperties(item, field.Name, context))
                                {
                                    yield return setting;
                                }
                            }
                        }
                        else if (TryGetHandler(field.FieldType, out converter))
                        {
                            // As with properties, PropertyName is set to the field name
                            // immediately before the converter runs.
                            context.PropertyName = field.Name;
                            yield return converter.ConvertPolicySetting(fieldVal, context);
                        }
                        else
                        {
                            foreach (var setting in EnumerateProperties(fieldVal, field.Name, context))
                            {
                                yield return setting;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the rsop GPO node.
        /// </summary>
        /// <param name="input">The input GPO node.</param>
        /// <param name="context">The conversion context for this node.</param>
        private Context OnGPO(object input, string name, Context context)
        {
            // A plain clone gives each GPO its own context instance, so PropertyName writes inside
            // one GPO never touch the caller's context.
            return context.Clone();
        }

        /// <summary>
        /// Handles the GPOUserOrComputerConfig GPOData.
        /// </summary>
        /// <param name="input">The GPOData input reference.</param>
        /// <param name="name">The enumeration name.</param>
        /// <param name="context">The enumeration context.</param>
        /// <returns></returns>
        private Context OnGPOUserOrComputerConfig(object input, string name, Context context)
        {

            // The clone keeps the inherited values. Only the scope and path are changed for this
            // subtree.
            var userOrComputerContext = context.Clone();

            // The scope comes from the member name the config was reached through. It is set only
            // when that name parses as a GPOScope value, and otherwise the inherited scope is
            // kept.
            if (Enum.TryParse<GPOScope>(name, out var scope))
                userOrComputerContext.GPOScope = scope;

            // Path is replaced rather than appended here, so it restarts at this level.
            // OnSystemCertificateContext later extends it.
            userOrComputerContext.Path = ResPath.Get(name);

            return userOrComputerContext;

        }
 
        /// <summary>
        /// Handles the GPOExtensionData GPOData.
        /// </summary>
        /// <param name="input">The GPOData input reference.</param>
        /// <param name="context">The enumeration context.</param>
        /// <returns></returns>
        private Context OnGPOExtensionData(object input, string name, Context context)
        {
            // The extension's Name and Extension members are read by reflection. The raw Extension
            // object is stored so converters further down can reach the enclosing extension data.
            var extensionName = Get<string>(input, "Name");
            var extensionContext = context.Clone();
            extensionContext.Name = extensionName;
            extensionContext.GPOExtension = Get<object>(input, "Extension");
            return extensionContext;
        }


        /// <summary>
        /// Handles the SystemCertificate GPOData.
        /// </summary>
        /// <param name="input">The GPOData input reference.</param>
        /// <param name="name">The enumeration name.</param>
        /// <param name="context">The enumeration context.</param>
        /// <returns></returns>
        private Context OnSystemCertificateContext(object input, string name, Context context)
        {
            var sysCertContext = context.Clone();
            // The path is extended by one segment. For example, a Path of "A" and a segment "B"
            // give "A/B". A null Path is joined as empty, which gives "/B".
            sysCertContext.Path = string.Join("/", context.Path, ResPath.Get(name));
            return sysCertContext;
        }

        /// <summary>
        /// Handles RuleCollection and all derived collections from FirewallPolicySettingsData
        /// </summary>
        /// <param name="input">The GPOData input reference.</param>
        /// <param name="name">The enumeration name.</param>
        /// <param name="context">The enumeration context.</param>
        /// <returns></returns>
        private Context OnRuleCollectionContext(object input, string name, Context context)
        {
            var ruleCollectionContext = context.Clone();
            // The collection object itself becomes ParentObject. Rule converters below it can then
            // inspect their enclosing collection, which replaces any parent set higher up.
            ruleCollectionContext.ParentObject = input;
            return ruleCollectionContext;
        }


        /// <summary>
        /// Handles the RegistryCollectionGPOSetting GPOData.
        /// </summary>
        /// <param name="input">The GPOData input reference.</param>
        /// <param name="name">The enumeration name.</param>
        /// <param name="context">The enumeration context.</param>
        /// <returns></returns>
        private Context OnRegistryCollectionGPOSetting(object input, string name, Context context)
        {
            var ruleCollectionContext = context.Clone();
            // The collection's label is the value of its XML attribute called "name". When there
            // are no attributes or no such attribute, the label falls back to "Collection".
            var attr = (GetProp(input, "Attributes", true) as XmlAttribute[])?.Where(a => a.Name == "name")?.
                                                                        Select(a => a.Value)?.
                                                                        FirstOrDefault() ?? "Collection";

            // Labels of enclosing registry collections accumulate as a string sequence. If
            // ParentObject holds anything else, such as a rule collection, the chain starts empty.
            var parentObjects = (context.ParentObject as IEnumerable<string>) ?? Array.Empty<string>();
            // Union appends the label while dropping duplicates. For example, ["Apps"] plus
            // "Office" gives ["Apps","Office"], but ["Collection"] plus "Collection" stays
            // ["Collection"]. Storing an array lets the next nested collection extend it.
            ruleCollectionContext.ParentObject = parentObjects.Union(new[] { attr }).ToArray();
            return ruleCollectionContext;
        }

        /// <summary>
        /// Carries the per-subtree state converters read: scope, path, extension, parent object and
        /// domain identity, together with the name of the member being converted.
        /// </summary>
        private class Context : IGpoSettingContext
        {
            public GPOScope GPOScope { get; set; }
            public string GpoId { get; set; }
            public string Path { get; set; }
            public string Name { get; set; }
            public string PropertyName { get; set; }
            public string DomainId { get; set; }
            public SecurityIdentifier DomainSid { get; set; }
            public object GPOExtension { get; set; }
            public object ParentObject { get; set; }
            public System.Reflection.Assembly ResourseAssembly { get; set; }
            /// <summary>
            /// Clone copies every value except PropertyName, which is set only right before each
            /// converter call. Reference values such as GPOExtension and ParentObject are shared
            /// between the original and the copy, not duplicated.
            /// </summary>
            public Context Clone()
            {
                return new Context
                {
                    DomainId = DomainId,
                    Path = Path,
                    Name = Name,
                    GpoId = GpoId,
                    DomainSid = DomainSid,
                    GPOExtension = GPOExtension,
                    ParentObject = ParentObject,
                    GPOScope = GPOScope,
                    ResourseAssembly = ResourseAssembly
                };
            }
        }
    }
}
