/*
 * Restores Group Policy preference items into per-extension XML files under a SYSVOL path, running
 * as a supplied user. RestoreGpoSettingsAsync impersonates that user, checks the path can be
 * reached and makes a fresh temp folder. RestoreGpoPreferencesAsync then groups the removed,
 * updated and created items by extension id and by scope, Machine first and then User. For each
 * file, RestoreGpoPreferenceAsync loads or creates the XML, deletes matching elements, appends the
 * items' raw XML and writes the result to the temp folder. That result is then copied back over
 * the SYSVOL file. Elements match by uid, or for registry items by hive, key and value name,
 * inside nested Collection elements.
 */
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    /// <summary>
    /// Represents the GPO preferences restore service.
    /// </summary>
    internal partial class GpoPreferencesRestoreService : IGpoPreferencesRestoreService, IGpoSupportedTypesService
    {
        private readonly ILog _logger;
        /// <summary>
        /// Supplies the relative XML file name for an extension id.
        /// </summary>
        private readonly IGpoReportService _gpoReportService;
        /// <summary>
        /// Runs the SYSVOL work under the supplied credentials.
        /// </summary>
        private readonly IRunAsService _runAsService;

        public bool IsSupportedRestore(IEnumerable<GraphObject> gpoPolicySetting)
        {
            bool result = false;
            if (gpoPolicySetting != null)
            {
                // True when at least one object's type string equals "microsoft.ad." plus the name
                // of a supported type. A null sequence gives false.
                result = gpoPolicySetting
                    .Select(a => a.GetObjectType())
                    .Intersect(PreferenceExtensionFiles.Keys.Select(a => "microsoft.ad." + a.Name))
                    .Any();
            }
            return result;
        }

        public IEnumerable<Type> GetSupportedTypes()
        {
            return PreferenceExtensionFiles.Keys;
        }

        public GpoPreferencesRestoreService(ILog log, IGpoReportService gpoReportService, IRunAsService runAsService)
        {
            _logger = log;
            _gpoReportService = gpoReportService;
            _runAsService = runAsService;
        }

        public async Task<bool> RestoreGpoSettingsAsync(
            string sysvolPath,
            string user, string password,
           IEnumerable<gpoPreference> removedItems,
           IEnumerable<gpoPreference> updatedItems,
           IEnumerable<gpoPreference> createdItems)
        {
            // Every element is statically a gpoPreference, so this is true only when all three
            // sequences are empty.
            bool isNotAnyPreference = !removedItems.Any(a => a.GetType().IsAssignableTo(typeof(gpoPreference)))
                && !createdItems.Any(a => a.GetType().IsAssignableTo(typeof(gpoPreference)))
                && !updatedItems.Any(a => a.GetType().IsAssignableTo(typeof(gpoPreference)));
            if (isNotAnyPreference)
            {
                _logger.Debug("GPO Restore: no gpo preferences ");
                return false;
            }
            return await _runAsService.RunImpersonatedAsync<bool>(user, password, async () =>
            {
                _logger.Info("GPO Pref Restore: Trying to access to SysVol on DC " + sysvolPath);
                // Throws if the path cannot be reached under the impersonated account, before any
                // temp folder is made.
                File.GetAttributes(sysvolPath);
                // A new GUID gives each restore its own working folder under %TEMP%, so concurrent
                // restores do not share files.
                string localSysVolPath = Path.Combine(Environment.ExpandEnvironmentVariables("%TEMP%"), Guid.NewGuid().ToString());
                Directory.CreateDirectory(localSysVolPath);
                await RestoreGpoPreferencesAsync(sysvolPath, localSysVolPath, removedItems, updatedItems, createdItems);
                return true;
            });
        }

        public async Task<bool> RestoreGpoPreferencesAsync(
            string sysvolPath,
            string localSysVolPath,
            IEnumerable<gpoPreference> removedItems,
            IEnumerable<gpoPreference> updatedItems,
            IEnumerable<gpoPreference> createdItems)
        {
            // Types without an entry in the table are dropped, and Distinct keeps one pass per
            // file even when several types share an id.
            string[] extensions = removedItems.Union(createdItems).Union(updatedItems)
                .Select(a => a.GetType())
                .Where(PreferenceExtensionFiles.ContainsKey)
                .Select(a => PreferenceExtensionFiles[a])
                .Distinct().ToArray();

            foreach (string extensionId in extensions)
            {
                // Only the first name returned is used.
                var xmlFile = _gpoReportService.GetExtensionFiles(new[] { extensionId }).FirstOrDefault();
                _logger.Info("GPO Preference restore: " + xmlFile + "; ExtensionId: " + extensionId);
                // Collects every type that shares this id, so all of them are filtered into the
                // same file.
                var gpoTypes = PreferenceExtensionFiles.Where(a => a.Value == extensionId).Select(a=>a.Key).ToList();
                foreach (string scope in (new[] { "Machine", "User" }))
                {

                    // For example, scope "User" gives sysvolPath\User\<xmlFile> as the source and
                    // the same relative path under the temp folder as the target.
                    string sourceXmlFilePath = Path.Combine(sysvolPath, scope, xmlFile);
                    string targetXmlPath = Path.Combine(localSysVolPath, scope, xmlFile);
                    // Returns true only when the file had items for this scope and a rewritten
                    // copy was written to the target path.
                    if (await RestoreGpoPreferenceAsync(
                    sourceXmlFilePath,
                    targetXmlPath,
                    extensionId,
                    removedItems.Where(a => gpoTypes.Contains(a.GetType()) && a.scope == scope).ToArray(),
                    updatedItems.Where(a => gpoTypes.Contains(a.GetType()) && a.scope == scope).ToArray(),
                    createdItems.Where(a => gpoTypes.Contains(a.GetType()) && a.scope == scope).ToArray()))
                    {
                        var xmlFileDirectory = Path.GetDirectoryName(sourceXmlFilePath);
                        if (!Directory.Exists(xmlFileDirectory))
                        {
                            Directory.CreateDirectory(xmlFileDirectory);
                        }
                        // Overwrites the live SYSVOL file with the rewritten temp copy.
                        File.Copy(targetXmlPath, sourceXmlFilePath, true);

                    }
                }
            }
            // True when at least one item mapped to a known extension, even if nothing was
            // written.
            return extensions.Any();
        }

        public async Task<bool> RestoreGpoPreferenceAsync(
        string sourceXmlFilePath,
        string targetXmlFilePath,
        string extensionId,
        IEnumerable<gpoPreference> removedItems,
        IEnumerable<gpoPreference> updatedItems,
        IEnumerable<gpoPreference> createdItems
            )
        {
            // With no items for this file and scope, nothing is read or written and the SYSVOL
            // file is left untouched.
            if (!removedItems.Any() && !updatedItems.Any() && !createdItems.Any())
            {
                return false;
            }
            var xmlDoc = await OpenOrCreateAsync(sourceXmlFilePath, extensionId);
            // Updated items are removed first and then appended again with their new raw XML,
            // which replaces the old element. Appending before removing would let the new element
            // match and be deleted.
            RemoveXmlElements(xmlDoc, removedItems.Union(updatedItems));
            AppendXmlElements(xmlDoc, updatedItems.Union(createdItems));
            if (!Directory.Exists(Path.GetDirectoryName(targetXmlFilePath)))
            {
                _ = Directory.CreateDirectory(Path.GetDirectoryName(targetXmlFilePath));
            }

            // append: false truncates any earlier temp file at this path.
            using (StreamWriter writer = new StreamWriter(targetXmlFilePath, append: false, Encoding.UTF8))
            {
                using (var xmlTextWriter = XmlWriter.Create(writer, new XmlWriterSettings { Async = true }))
                {
                    xmlDoc.WriteTo(xmlTextWriter);
                    // The flush has to finish before the writers are disposed and true is
                    // returned.
                    await xmlTextWriter.FlushAsync();
                }
                return true;
            }
        }

        private async Task<XmlDocument> OpenOrCreateAsync(string sourceXmlFilePath, string extensionId)
        {
            var xml = new XmlDocument();
            if (File.Exists(sourceXmlFilePath))
            {
                // The third argument lets a byte order mark override UTF-8 when the file is read.
                using (var fileStream = new StreamReader(sourceXmlFilePath, Encoding.UTF8, true))
                {
                    var xmlContent = await fileStream.ReadToEndAsync();
                    xml.LoadXml(xmlContent);
                }
            }
            else
            {
                // Throws if the id has no entry. Ids taken from PreferenceExtensionFiles always
                // have one.
                dynamic tags = ExtensionTags[extensionId];
                dynamic rootEl = xml.CreateElement(tags.rootNode);
                rootEl.SetAttribute("clsid", tags.clsid as string);
                xml.AppendChild(rootEl);
            }

            return xml;
        }
        /// <summary>
        /// A match by uid is case-insensitive and needs a non-null item uid. Otherwise only
        /// registry items can match: hive must be equal exactly, while key and value name are
        /// compared ignoring case. These attributes are read from the first Properties descendant
        /// of the element.
        /// </summary>
        private static bool Equals(XmlElement element, gpoPreference item)
        {
            var properties = element.GetElementsByTagName("Properties").OfType<XmlElement>().FirstOrDefault();
            if (item.uid != null && item.uid.Equals(element.GetAttribute("uid"), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            else if (item is gpoRegistryPreference registryPreference)
            {
                return
                       registryPreference != null
                    && properties != null
                    && registryPreference.hive == properties.GetAttribute("hive")
                    && registryPreference.key.Equals(properties.GetAttribute("key"), StringComparison.OrdinalIgnoreCase)
                    && registryPreference.valueName.Equals(properties.GetAttribute("name"), StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public void RemoveXmlElements(
            XmlDocument xmlDoc,
            IEnumerable<gpoPreference> removedItems)
        {
            // Matches are collected first and removed afterwards, so every item is compared
            // against the document as loaded.
            List<KeyValuePair<XmlElement, XmlElement>> toRemove = new List<KeyValuePair<XmlElement, XmlElement>>();
            foreach (var item in removedItems)
            {
                // If the item's collection path does not exist, it has nothing to remove and is
                // skipped.
                var node = GetCollectionNode(xmlDoc, item.collection);
                if (node != null)
                {
                    // Only direct children of the collection node are compared.
                    var items = node.ChildNodes.OfType<XmlElement>().ToArray();
                    foreach (var child in items)
                    {
                        if (Equals(child, item))
                        {
                            toRemove.Add(KeyValuePair.Create(node, child));
                        }
                    }
                }
            }

            foreach (var item in toRemove)
            {
                item.Key.RemoveChild(item.Value);
            }
        }
        /// <summary>
        /// Walks from the root through nested Collection elements, one per name, without creating
        /// any. For example, ["A","B"] resolves root → Collection name="A" → Collection name="B". A
        /// null path means the root itself. The walk returns null at the first missing step.
        /// </summary>
        private XmlElement GetCollectionNode(XmlDocument doc, string[] collections)
        {
            if (collections == null)
            {
                return doc.DocumentElement;
            }

            XmlElement currentNode = doc.DocumentElement;

            foreach (var collectionName in collections)
            {
                var child = currentNode.ChildNodes.OfType<XmlElement>()
                    .Where(a => IsCollectionNodeName(a, collectionName))
                    .FirstOrDefault();

                if (child != null)
                {
                    currentNode = child;
                }
                else
                {
                    return null;
                }
            }

            return currentNode;
        }

        public void AppendXmlElements(XmlDocument targetXmlDoc, IEnumerable<gpoPreference> createdItems)
        {
            foreach (var item in createdItems)
            {
                var extDoc = new XmlDocument();
                // Each item carries its own element as raw XML, and that string must parse as a
                // document.
                extDoc.LoadXml(item.rawXml);
                // A node from another XmlDocument has to be imported, deep, before it can be
                // appended here.
                var xmlNode = targetXmlDoc.ImportNode(extDoc.DocumentElement, true);
                var collectionNode = GetOrCreateCollectionNode(targetXmlDoc, item.collection);
                // The new element is appended after any existing children.
                collectionNode.AppendChild(xmlNode);
            }
        }

        private static bool IsCollectionNode(XmlElement node)
        {
            return node.Name.Equals("Collection", StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsCollectionNodeName(XmlElement node, string name)
        {
            // The element name is compared ignoring case, but the name attribute must match
            // exactly.
            return (node.Name.Equals("Collection", StringComparison.OrdinalIgnoreCase) && node.GetAttribute("name") == name) ||
                (node.GetAttribute("name") == null && name == "Collection");
        }

        /// <summary>
        /// Same walk as GetCollectionNode, but any missing step is created. For example, ["A","B"]
        /// with only A present adds Collection name="B" under A and returns it. Later items with
        /// the same path then reuse that node.
        /// </summary>
        private XmlNode GetOrCreateCollectionNode(XmlDocument doc, string[] collections)
        {
            if (collections == null)
            {
                return doc.DocumentElement;
            }

            XmlElement currentNode = doc.DocumentElement;

            foreach (var collectionName in collections)
            {
                var child = currentNode.ChildNodes.OfType<XmlElement>().Where(IsCollectionNode).Where(a => a.GetAttribute("name") == collectionName).FirstOrDefault();

                if (child != null)
                {
                    currentNode = child;
                }
                else
                {
                    child = doc.CreateElement("Collection");
                    XmlAttribute clsidAttr = doc.CreateAttribute("clsid");
                    // Every created Collection element gets this fixed clsid together with its
                    // name attribute.
                    clsidAttr.Value = "{53B533F5-224C-47e3-B01B-CA3B3F3FF4BF}";
                    XmlAttribute nameAttr = doc.CreateAttribute("name");
                    nameAttr.Value = collectionName;
                    child.Attributes.Append(clsidAttr);
                    child.Attributes.Append(nameAttr);
                    currentNode.AppendChild(child);
                    currentNode = child;
                }
            }

            return currentNode;
        }
    }
}
