using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>A system a family group reads its objects from or makes its groups in: extension id and name.</summary>
    public class FamilySystemItem : VMBase
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// The new family groups wizard: the source and target systems, the family's name and description, the type of the
    /// groups made, the property the objects are grouped by and where the groups are made (a container, or for
    /// Microsoft 365 an administrative unit: id and name). The console builds the family rule from them.
    /// </summary>
    public class NewFamilyGroupsWizardViewModel : VMBase
    {
        private readonly ConfigWindowViewModel _parent;
        private readonly Window _hwnd;
        private FamilySystemItem _selItemTarget;
        private string _familyName;

        public NewFamilyGroupsWizardViewModel(ConfigWindowViewModel parent, Window hwnd)
        {
            _parent = parent;
            _hwnd = hwnd;
            Systems = new List<FamilySystemItem>
            {
                new FamilySystemItem { Name = AllExts.ActiveDirectory, DisplayName = "Active Directory" },
                new FamilySystemItem { Name = AllExts.Microsoft365, DisplayName = "Microsoft 365" }
            };
            SelItemSource = Systems[0];
            SelItemTarget = Systems[0];
        }

        public List<FamilySystemItem> Systems { get; }

        public FamilySystemItem SelItemSource { get; set; }

        public FamilySystemItem SelItemTarget
        {
            get { return _selItemTarget; }
            set
            {
                _selItemTarget = value;
                SelTypeOfGroupItem = TypesOfGroup.FirstOrDefault();
                SelGroupByPropertyItem = GroupByProperties.FirstOrDefault();
                Notify(nameof(SelItemTarget), nameof(TypesOfGroup), nameof(GroupByProperties), nameof(SelTypeOfGroupItem), nameof(SelGroupByPropertyItem));
            }
        }

        /// <summary>The group types the target system makes.</summary>
        public List<TypeOfGroupItem> TypesOfGroup
        {
            get
            {
                string target = SelItemTarget?.Name;
                var types = target == AllExts.Microsoft365 ? new[] { "Microsoft 365", "Security", "Distribution" } : new[] { "Security", "Distribution" };
                return types.Select(t => new TypeOfGroupItem { Name = t, TargetSystem = target }).ToList();
            }
        }

        public TypeOfGroupItem SelTypeOfGroupItem { get; set; }

        /// <summary>The properties the source objects may be grouped by (Manager makes one group per manager).</summary>
        public List<GroupByPropertyItem> GroupByProperties
        {
            get
            {
                return new[] { FGDefaultValues.Manager, "Department", "Company", "Title", "City" }
                    .Select(a => new GroupByPropertyItem { Name = a, AttrName = a, SourceSystem = SelItemSource?.Name, TargetSystem = SelItemTarget?.Name })
                    .ToList();
            }
        }

        public GroupByPropertyItem SelGroupByPropertyItem { get; set; }

        public string FamilyName
        {
            get { return _familyName; }
            set
            {
                _familyName = value;
                Notify(() => FamilyName);
            }
        }

        public string FamilyDescription { get; set; }

        /// <summary>Where the groups are made in Active Directory (a container's DN).</summary>
        public string CreateGroupsIn { get; set; }

        /// <summary>Where the groups are made in Microsoft 365: the administrative unit's id and name.</summary>
        public KeyValuePair<string, string> CreateGroupsInAU { get; set; }

        public ICommand FinishCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    _hwnd.DialogResult = true;
                    _hwnd.Close();
                }, () => !string.IsNullOrWhiteSpace(FamilyName) && SelItemSource != null && SelItemTarget != null
                         && SelTypeOfGroupItem != null && SelGroupByPropertyItem != null);
            }
        }
    }
}
