/*
 * Holds the editable domain-to-DC rows behind DomainToDCControl, exposing the ConfigurationXml and
 * SelectedItemsXml paths that control binds to. Setting ConfigurationXml rebuilds Children from
 * the configured nodes, overlaying each with the saved DC, credential and exclude flag from
 * InitItems that share its path. Saved entries with no configured counterpart are appended and
 * flagged. Update does the reverse, serializing the current rows into SelectedItemsXml. InitItems
 * must therefore be assigned before ConfigurationXml.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public class DomainToDCControlVM : INotifyPropertyChanged
    {
        public System.Collections.Generic.List<DomainToDCControlNode> Children { get; set; }
        /// <summary>
        /// Always true.
        /// </summary>
        public bool ShowExcludeColumn { get { return true; } }
        public bool TrustedDomainsMode { get; set; }
        /// <summary>
        /// Previously saved XML. It is read only inside the ConfigurationXml setter, so it has no
        /// effect if assigned later.
        /// </summary>
        public string InitItems { get; set; }
        public Window Hwnd { get; set; }
        public DomainToDCControlVM(Window hwnd)
        {
            Hwnd = hwnd;
            Children = new List<DomainToDCControlNode>();
        }
        public event PropertyChangedEventHandler PropertyChanged;
        void OnNotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        private string _selectedItemsXml;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public string SelectedItemsXml
        {
            get
            {
                return _selectedItemsXml;
            }
            set
            {
                _selectedItemsXml = value;
                OnNotifyPropertyChanged("SelectedItemsXml");
            }
        }

        public string ForestExchOnPremDomainsList { get; set; }
        private string _configXml;
        public string ConfigurationXml
        {
            get
            {
                return _configXml;
            }
            set
            {
                _configXml = value;
                try
                {
                    // Children is replaced on every assignment, so an empty or whitespace
                    // configuration leaves an empty list.
                    Children = new List<DomainToDCControlNode>();
                    DomainToDCControlRootNode initItemsXml = null;
                    if (!String.IsNullOrWhiteSpace(InitItems))
                    {
                        // Leading and trailing CR, LF and spaces are trimmed before parsing. Other
                        // whitespace is left for FromXml.
                        initItemsXml = DomainToDCControlRootNode.FromXml(InitItems.Trim(new char[] { '\r', '\n', ' '}));
                    }
                    if (!string.IsNullOrWhiteSpace(_configXml))
                    {
                        DomainToDCControlRootNode configXml = DomainToDCControlRootNode.FromXml(_configXml.Trim(new char[] { '\r', '\n', ' ' }));
                        if (configXml != null)
                        {
                            // One row per configured node. Example: configured paths A and B, with
                            // saved entries B (DC X, excluded) and C, give A with its configured
                            // DC, then B with DC X and excluded, then C flagged CantFindDc.
                            foreach (var node in configXml.Children)
                            {
                                string DC = node.Dc;
                                string Credential = String.Empty;
                                bool Exclude = false;

                                if (initItemsXml != null && initItemsXml.Children != null)
                                {
                                    // Path match ignores case. A match replaces the configured DC
                                    // and supplies the saved Credential and Exclude. Without a
                                    // match, Credential is empty and Exclude is false.
                                    DomainToDCControlNode foundnode = initItemsXml.Children.Find((z) =>
                                    {
                                        return string.Compare(z.Path, node.Path, StringComparison.OrdinalIgnoreCase) == 0;
                                    });
                                    if (foundnode != null)
                                    {
                                        DC = foundnode.Dc;
                                        Credential = foundnode.Credential;
                                        Exclude = foundnode.Exclude;
                                    }
                                }


                                DomainToDCControlNode currNode = new DomainToDCControlNode()
                                {
                                    Path = node.Path,
                                    Dc = DC,
                                    RootVM = this,
                                    CredChanged = false,
                                    Exclude = Exclude,
                                    Credential = Credential
                                };

                                Children.Add(currNode);
                            }

                            // Saved entries whose path is absent from the configuration are kept
                            // as rows, with CantFindDc set.
                            if (initItemsXml != null && initItemsXml.Children != null)
                            {
                                foreach (var child in initItemsXml.Children)
                                {
                                    if (Children.Find((m) =>
                                    {
                                        return String.Equals(m.Path, child.Path, StringComparison.OrdinalIgnoreCase);
                                    }) == null)
                                    {
                                        DomainToDCControlNode currNode = new DomainToDCControlNode
                                        {
                                            Path = child.Path,
                                            Dc = child.Dc,
                                            RootVM = this,
                                            CredChanged = false,
                                            Exclude = child.Exclude,
                                            Credential = child.Credential,
                                            CantFindDc = true
                                        };

                                        Children.Add(currNode);
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged and swallowed. Rows built before the failure remain
                    // in Children, and both notifications below still fire.
                    PM.GetLog().Trace(ex, "ConfigurationXml>>");
                }
                OnNotifyPropertyChanged("Children");
                OnNotifyPropertyChanged("ConfigurationXml");
            }
            
        }
        /// <summary>
        /// Serializes the current rows into SelectedItemsXml. No rows gives an empty string rather
        /// than an empty XML document.
        /// </summary>
        public void Update()
        {
            if (Children == null || Children.Count == 0)
            {
                SelectedItemsXml = String.Empty;
                return;
            }
            DomainToDCControlRootNode rootNode = new DomainToDCControlRootNode();
            rootNode.Children = new List<DomainToDCControlNode>();
            foreach (var node in Children)
            {
                // Copies Path, Dc, Credential, CredChanged and Exclude; RootVM and CantFindDc are
                // not carried into the XML.
                rootNode.Children.Add(new DomainToDCControlNode()
                {
                    Path = node.Path,
                    Dc = node.Dc,
                    Credential = node.Credential,
                    CredChanged = node.CredChanged,
                    Exclude = node.Exclude
                });
            }



            try
            {
                // If ToXml throws, the exception is swallowed and SelectedItemsXml keeps its
                // previous value.
                SelectedItemsXml = rootNode.ToXml();
                OnNotifyPropertyChanged("SelectedItemsXml");
            }
            catch { }
        }
    }
}
