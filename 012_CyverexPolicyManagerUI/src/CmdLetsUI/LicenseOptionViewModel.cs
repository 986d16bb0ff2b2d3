using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// The licence options tree of a parameter: each licence (root) and its service plans with an Assign, Revoke
    /// or Ignore state. ConfigurationXml lists the licences and plans; InitCheckedItems holds the stored choice.
    /// The choice is written to SelectedItemsXml in the same XML, each node with its state as ConfigTag
    /// ("assign", "revoke" or "ignore", the values the nodes' behaviour options carry).
    /// </summary>
    public class LicenseOptionViewModel : INotifyPropertyChanged
    {
        private const string AssignTag = "assign";
        private const string RevokeTag = "revoke";
        private const string IgnoreTag = "ignore";

        private string _configXml;
        private string _selectedItemsXml;
        private string _filterString = string.Empty;
        private ICollectionView _children;
        private bool _building;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Window Hwnd { get; set; }

        /// <summary>The state a service plan takes when its licence is assigned.</summary>
        public NodeState DefaultState { get; set; } = NodeState.Assign;

        public List<LicenseOptionNode> Items { get; private set; } = new List<LicenseOptionNode>();

        public ICollectionView Children
        {
            get
            {
                if (_children == null)
                {
                    _children = CollectionViewSource.GetDefaultView(Items);
                    _children.Filter = o => string.IsNullOrWhiteSpace(_filterString)
                        || ((LicenseOptionNode)o).Name?.IndexOf(_filterString, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || ((LicenseOptionNode)o).Items.Any(a => a.Name?.IndexOf(_filterString, StringComparison.CurrentCultureIgnoreCase) >= 0);
                }
                return _children;
            }
        }

        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value ?? string.Empty;
                foreach (var item in Items)
                {
                    item.FilterString = _filterString;
                }
                Children.Refresh();
                OnNotifyPropertyChanged(nameof(FilterString));
            }
        }

        /// <summary>The stored choice; set it before ConfigurationXml, which reads it.</summary>
        public string InitCheckedItems { get; set; }

        public string SelectedItemsXml
        {
            get { return _selectedItemsXml; }
            set
            {
                _selectedItemsXml = value;
                OnNotifyPropertyChanged(nameof(SelectedItemsXml));
            }
        }

        public string ConfigurationXml
        {
            get { return _configXml; }
            set
            {
                _configXml = value;
                Build();
                OnNotifyPropertyChanged(nameof(Children));
                OnNotifyPropertyChanged(nameof(ConfigurationXml));
            }
        }

        private static NodeState ToState(string tag, NodeState fallback)
        {
            if (string.Equals(tag, AssignTag, StringComparison.OrdinalIgnoreCase))
                return NodeState.Assign;
            if (string.Equals(tag, RevokeTag, StringComparison.OrdinalIgnoreCase))
                return NodeState.Revoke;
            if (string.Equals(tag, IgnoreTag, StringComparison.OrdinalIgnoreCase))
                return NodeState.Ignore;
            return fallback;
        }

        private static string ToTag(NodeState state)
        {
            return state == NodeState.Assign ? AssignTag : state == NodeState.Revoke ? RevokeTag : IgnoreTag;
        }

        private void Build()
        {
            _building = true;
            var items = new List<LicenseOptionNode>();
            try
            {
                ConfigFileRootNode stored = null;
                if (!string.IsNullOrWhiteSpace(InitCheckedItems))
                {
                    stored = ConfigFileRootNode.FromXml(InitCheckedItems.Trim('\r', '\n', ' '));
                }
                if (!string.IsNullOrWhiteSpace(_configXml))
                {
                    var config = ConfigFileRootNode.FromXml(_configXml.Trim('\r', '\n', ' '));
                    foreach (var license in config?.Children ?? new List<ConfigFileNode>())
                    {
                        var node = new LicenseOptionNode { Id = license.Id, Name = license.Name, Tag = license.Tag, IsRootItem = true, RootViewModel = this };
                        var storedLicense = stored?.Children?.Find(s => string.Equals(s.Id, license.Id, StringComparison.OrdinalIgnoreCase));
                        foreach (var plan in license.Children ?? new List<ConfigFileNode>())
                        {
                            node.Items.Add(new LicenseOptionNode { Id = plan.Id, Name = plan.Name, Tag = plan.Tag, RootViewModel = this });
                        }
                        node.Initialize();
                        node.SetState(ToState(storedLicense?.ConfigTag, NodeState.Ignore), false, true);
                        foreach (var plan in node.Items)
                        {
                            var storedPlan = storedLicense?.Children?.Find(s => string.Equals(s.Id, plan.Id, StringComparison.OrdinalIgnoreCase));
                            plan.SetState(ToState(storedPlan?.ConfigTag, node.State == NodeState.Assign ? DefaultState : NodeState.Ignore), true, true);
                        }
                        items.Add(node);
                    }
                }
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "LicenseOptionViewModel>>");
            }
            Items.Clear();
            Items.AddRange(items);
            _building = false;
            Update();
        }

        /// <summary>Writes the states of all licences and plans to SelectedItemsXml.</summary>
        public void Update()
        {
            if (_building)
                return;
            if (Items.Count == 0)
            {
                SelectedItemsXml = string.Empty;
                return;
            }
            var root = new ConfigFileRootNode { Children = new List<ConfigFileNode>() };
            foreach (var item in Items)
            {
                root.Children.Add(new ConfigFileNode
                {
                    Id = item.Id,
                    Name = item.Name,
                    Tag = item.Tag,
                    ConfigTag = ToTag(item.State),
                    Children = item.Items.Select(p => new ConfigFileNode { Id = p.Id, Name = p.Name, Tag = p.Tag, ConfigTag = ToTag(p.State) }).ToList()
                });
            }
            SelectedItemsXml = root.ToXml();
        }
    }
}
