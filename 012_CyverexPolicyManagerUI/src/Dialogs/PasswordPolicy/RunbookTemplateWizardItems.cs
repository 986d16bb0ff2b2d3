/*
 * Item types that the runbook template wizard lists and binds to. They cover source choices
 * carrying an icon resource key, platform and rule entries whose checked state notifies bindings,
 * and the per-template rule layout that RunbookTemplateWizardVM keeps in its Configuration table.
 */
using System.Windows.Controls;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Tasks;
using Ionic.Zip;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.ComponentModel;
using Cyverex.CommonUI;
using PolicyManagerUI.SPRunbook;

namespace Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy
{
    public class SourceSystemItem
    {
        private ImageSource _icon;

        public string Name { get; set; }
        public string Icon { get; set; }
        public ImportSourceType Type { get; set; }
        
        /// <summary>
        /// Looked up again from the application resources by the Icon key on every read. A missing
        /// key, or a resource that is not an ImageSource, gives null.
        /// </summary>
        public ImageSource IconSource
        {
            get
            {
                _icon = Application.Current.TryFindResource(Icon) as ImageSource;
                return _icon;
            }

        }
    }

    public class PlatformItem : VMBase
    {
        private RunbookTemplateWizardVM _parentVm;

        public PlatformItem(RunbookTemplateWizardVM parentVm)
        {
            _parentVm = parentVm;
        }

        private bool _isSelected;

        public bool IsChecked
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                // Raises an empty-name notification on every set, even when the value is
                // unchanged, so every binding on the item re-reads.
                Notify("");
            }
        }

        public string Name { get; set; }
    }

    public class RuleItem : PlatformItem
    {
        public RuleItem(RunbookTemplateWizardVM parentVm) : base(parentVm)
        {
            
        }

        public PSQueryPolicyRule Rule { get; set; }

        public string PlatformNameCustom { get; set; }

        public string ToolTipText
        {
            get
            {
                return Rule.Description;
            }
        }

        public bool Enforced { get; set; }

        /// <summary>
        /// Rules marked Enforced get a disabled checkbox. The wizard inserts its data-source rule
        /// with IsChecked and Enforced both true, so that rule cannot be unchecked.
        /// </summary>
        public bool IsCheckboxEnabled
        {
            get
            {
                return !Enforced;
            }
        }

        /// <summary>
        /// A non-blank PlatformNameCustom takes precedence. Otherwise the value of the first
        /// category named exactly "Platforms" is used, so categories Platforms=A and Platforms=B
        /// give A. With no rule, no categories or no such category the result is an empty string.
        /// </summary>
        public string PlatformName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(PlatformNameCustom))
                    return PlatformNameCustom;
                
                if (Rule == null || Rule.Categories == null)
                    return string.Empty;

                var platforms = Rule.Categories.Where(z => z.Name == "Platforms").ToList();
                
                if (platforms.Count > 0)
                    return platforms[0].Value;

                return string.Empty;
            }
        }



    }

    /// <summary>
    /// Describes one template's rules: the data-source rule to run for each import source type, the
    /// optional rules offered after it, and, per rule id, the parameter name the wizard asks for.
    /// </summary>
    public class RunbookRulesSet
    {
        public Guid TextFileRule { get; set; }
        
        public Guid MsSqlRule { get; set; }
        
        public Guid OracleSqlRule { get; set; }
        
        public List<Guid> AvaliableRules { get; set; }

        public Dictionary<Guid, string> ParamsToDisplay { get; set; }
    }
}
