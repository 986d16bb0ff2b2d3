using System;
using System.Collections.Generic;
using System.IO;

namespace MsGpo.AuditPolicy.SnapIn
{
    /// <summary>
    /// The advanced audit policy of a GPO as held in its audit.csv: the subcategory settings, grouped
    /// under their policy target, and the two global object access SACLs (file first, registry
    /// second).
    /// </summary>
    public class Policy
    {
        private const string FileGlobalSaclName = "FileGlobalSacl";
        private const string RegistryGlobalSaclName = "RegistryGlobalSacl";

        private readonly List<CategoryDataModelNode> systemPolicyNode = new List<CategoryDataModelNode>();

        /// <summary>
        /// The registry key of the audit system policy the model was loaded for.
        /// </summary>
        public string DataModelLocation { get; private set; }

        public IEnumerable<CategoryDataModelNode> SystemPolicyNode => systemPolicyNode;

        /// <summary>
        /// Index 0 holds the file global SACL and index 1 the registry one.
        /// </summary>
        public AuditSettingDataModelNode[] GlobalSaclNodes { get; } =
        {
            new AuditSettingDataModelNode(FileGlobalSaclName),
            new AuditSettingDataModelNode(RegistryGlobalSaclName)
        };

        /// <summary>
        /// Starts an empty model for the given audit policy location; the nodes are added as the
        /// settings file names them.
        /// </summary>
        public void LoadDataModel(string registryLocation)
        {
            DataModelLocation = registryLocation;
            systemPolicyNode.Clear();
        }

        /// <summary>
        /// Reads an audit.csv: a header line, then one line per setting with the columns Machine
        /// Name, Policy Target, Subcategory, Subcategory GUID, Inclusion Setting, Exclusion Setting
        /// and Setting Value. A global SACL line names FileGlobalSacl or RegistryGlobalSacl as its
        /// subcategory and holds the SDDL as its value.
        /// </summary>
        public void ReadSettings(string auditFilePath)
        {
            var lines = File.ReadAllLines(auditFilePath);
            for (var i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    continue;
                }

                var columns = SplitCsvLine(lines[i]);
                if (columns.Count < 7)
                {
                    throw new FormatException($"Line {i + 1} of {auditFilePath} has {columns.Count} columns, 7 expected.");
                }

                var target = columns[1];
                var subcategory = columns[2];
                var value = columns[6];

                var sacl = Array.Find(GlobalSaclNodes, n => string.Equals(n.Name, subcategory, StringComparison.OrdinalIgnoreCase));
                if (sacl != null)
                {
                    sacl.SaclValue = value;
                    continue;
                }

                if (string.IsNullOrEmpty(columns[3]))
                {
                    // Audit options (Option:...) carry no subcategory and are not part of this model.
                    continue;
                }

                var category = systemPolicyNode.Find(c => c.DisplayName == target);
                if (category == null)
                {
                    category = new CategoryDataModelNode(target);
                    systemPolicyNode.Add(category);
                }

                category.SubCategories.Add(new SubcategoryDataModelNode(subcategory, Guid.Parse(columns[3]),
                    string.IsNullOrEmpty(value) ? AuditSettings.NotConfigured : (AuditSettings)int.Parse(value)));
            }
        }

        /// <summary>
        /// The display name of the subcategory with the given GUID, or null when the model holds
        /// no such subcategory.
        /// </summary>
        public string LookupCategoryDisplayName(Guid subcategoryGuid)
        {
            foreach (var category in systemPolicyNode)
            {
                var subcategory = category.SubCategories.Find(s => s.SubCategoryGuid == subcategoryGuid);
                if (subcategory != null)
                {
                    return subcategory.DisplayName;
                }
            }

            return null;
        }

        private static List<string> SplitCsvLine(string line)
        {
            var columns = new List<string>();
            var current = new System.Text.StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (ch == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (ch == ',' && !quoted)
                {
                    columns.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            columns.Add(current.ToString());
            return columns;
        }
    }

    /// <summary>
    /// A group of audit subcategories.
    /// </summary>
    public class CategoryDataModelNode
    {
        public CategoryDataModelNode(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }

        public List<SubcategoryDataModelNode> SubCategories { get; } = new List<SubcategoryDataModelNode>();
    }

    /// <summary>
    /// One audit subcategory and its setting.
    /// </summary>
    public class SubcategoryDataModelNode
    {
        public SubcategoryDataModelNode(string displayName, Guid subCategoryGuid, AuditSettings settingValue)
        {
            DisplayName = displayName;
            SubCategoryGuid = subCategoryGuid;
            SettingValue = settingValue;
        }

        public string DisplayName { get; }

        public Guid SubCategoryGuid { get; }

        public AuditSettings SettingValue { get; }
    }

    /// <summary>
    /// A global object access SACL; it is configured once the settings file gives it a value.
    /// </summary>
    public class AuditSettingDataModelNode
    {
        public AuditSettingDataModelNode(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string SaclValue { get; set; }

        public bool IsConfigured => !string.IsNullOrEmpty(SaclValue);
    }
}
