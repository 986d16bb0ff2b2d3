/*
 * Holds per-domain settings (a directory path, the chosen domain controller, an alternate
 * controller, a stored credential and an exclude flag) as bindable objects that are serialized to
 * and from XML under a RootNode element. Each DomainToDCControlNode points back to a
 * DomainToDCControlVM through RootVM, using its Hwnd to own dialogs and calling its Update after a
 * change. ChangeDC picks a directory object through a single-select dialog and copies its
 * dNSHostName into Dc. ChangeCred edits a user name and password and rebuilds the Credential XML
 * string. DomainToDCControlRootNode wraps the list of nodes and converts it to and from a UTF-16
 * XML string with one shared XmlSerializer; RootVM is not serialized, so nodes read from XML need
 * it assigned before the commands or setters that use it run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Only Dc, DcControlDisabled, Exclude, Credential and CredentialDispl raise PropertyChanged,
    /// so other properties changed in code won't refresh their bindings.
    /// </summary>
    public class DomainToDCControlNode : INotifyPropertyChanged
    {
        public DomainToDCControlNode()
        {
            // Starting true means assigning Dc, including by the XmlSerializer while RootVM is
            // still unset, doesn't call RootVM.Update; it turns false only when ChangeDC fails.
            DcControlDisabled = true;
        }

        public event PropertyChangedEventHandler? PropertyChanged;


        /// <summary>
        /// Raises PropertyChanged with the given name and does nothing when no handler is attached.
        /// </summary>
        private void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Back-reference to the owning view model, left out of the XML; the commands read its Hwnd
        /// for dialog owners and call its Update after changes.
        /// </summary>
        [XmlIgnore]
        public DomainToDCControlVM? RootVM { get; set; }
        [XmlAttribute("Id")]
        public string? Id { get; set; }
        [XmlAttribute("Path")]
        public string? Path { get; set; }

        /// <summary>
        /// Not persisted, so every deserialized node gets it as true from the constructor.
        /// </summary>
        [XmlIgnore]
        public bool DcControlDisabled { get; set; }

        /// <summary>
        /// Set to true by ChangeCred whenever the user confirms the credentials dialog, and written
        /// to XML so the change survives a round trip.
        /// </summary>
        [XmlAttribute("CredChanged")]
        public bool CredChanged { get; set; } = false;

        /// <summary>
        /// Each read builds a new RCommand whose second delegate returns true unconditionally. The
        /// action opens a single-select object picker over the global catalog and, on OK, binds to
        /// the first selection to read its host name.
        /// </summary>
        public System.Windows.Input.ICommand ChangeDC
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {
                    try
                    {
                        var dlg = new Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog
                        {
                            MultiSelect = false,
                            TargetComputer = null,
                        };
                        dlg.AddScope(Cyverex.CommonUI.CommonDialogs.DirectoryScope.GlobalCatalog, false, false, false, true, false, false, Cyverex.CommonUI.CommonDialogs.DirectoryObjectDialog.SelGroupType.Security);
                        if (dlg.ShowDialog(new Cyverex.CommonUI.Wpf32Window(this.RootVM.Hwnd)) == System.Windows.Forms.DialogResult.OK)
                        {
                            var org = dlg.Selections[0];
                            if (org == null || string.IsNullOrWhiteSpace(org.ADSPath)) return;
                            try
                            {
                                using (var de = new System.DirectoryServices.DirectoryEntry(org.ADSPath))
                                {
                                    // Loads only dNSHostName into the property cache, so the
                                    // lookup below reads that one attribute from the directory.
                                    de.RefreshCache(new string[] { "dNSHostName" });
                                    string? hostName = de.Properties["dNSHostName"].Value as string;
                                    // An empty or missing host name leaves Dc as it was, but the
                                    // notification and Update below still run.
                                    if (!string.IsNullOrWhiteSpace(hostName))
                                    {
                                        this.Dc = hostName;
                                    }
                                    // While DcControlDisabled is true, the Dc setter skips Update,
                                    // so the change is raised and Update is called explicitly
                                    // here.
                                    OnNotifyPropertyChanged("Dc");

                                    this.RootVM.Update();
                                }
                            }
                            catch (Exception exd)
                            {
                                // A binding or lookup failure clears DcControlDisabled and
                                // notifies it; from then on each Dc assignment also calls
                                // RootVM.Update. The error text is shown in a message box.
                                DcControlDisabled = false;
                                OnNotifyPropertyChanged("DcControlDisabled");
                                CommonUI.Dialogs.FlatMessageBoxViewModel.Show(this.RootVM.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, PolicyManagerUI.Properties.Resources.MessageBoxCaption, exd.Message);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures outside the directory lookup, such as in the dialog itself,
                        // take the same path and are also traced to the log.
                        DcControlDisabled = false;
                        OnNotifyPropertyChanged("DcControlDisabled");
                        PM.GetLog().Trace(ex, "[SelectDomain failed]");
                        CommonUI.Dialogs.FlatMessageBoxViewModel.Show(this.RootVM.Hwnd, CommonUI.Dialogs.MessageBoxType.Error, PolicyManagerUI.Properties.Resources.MessageBoxCaption, ex.Message);
                    }
                },

                () => { return true; });
            }
        }
        /// <summary>
        /// Reads any existing credential, shows a dialog prefilled with the old user name and a
        /// masked password, and on OK rewrites Credential as one Credentials element with U and P
        /// attributes.
        /// </summary>
        public System.Windows.Input.ICommand ChangeCred
        {
            get
            {
                return new Cyverex.CommonUI.RCommand(() =>
                {

                    try
                    {
                        Boolean optionSimpleCredential = false; 
                        string oldUserName = string.Empty;
                        string oldPasswordSecured = string.Empty;
                        string oldPasswordInCleartex = string.Empty;

                        string? currentValue = this.Credential;
                        // The prefix and "/>" suffix match the string built further down, so only
                        // values in that exact form are parsed; anything else leaves the prefill
                        // empty.
                        if (currentValue != null && currentValue.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && currentValue.EndsWith("/>"))
                        {
                            try
                            {
                                using (XmlReader reader = XmlReader.Create(new StringReader(currentValue)))
                                {
                                    reader.ReadToFollowing("Credentials");
                                    reader.MoveToAttribute("U");
                                    oldUserName = reader.ReadContentAsString();
                                    reader.MoveToAttribute("P");
                                    oldPasswordSecured = reader.ReadContentAsString();
                                    // The secured password is never shown; eight asterisks stand
                                    // in for it and are recognized again after the dialog closes.
                                    oldPasswordInCleartex = "********";
                                }
                            }
                            catch (Exception ex)
                            {
                                // A parse failure is logged, and the dialog opens with whatever
                                // fields were read before the error.
                                PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                            }
                        }                                   
                        string resultUserName = string.Empty;
                        string resultUserPassword = string.Empty;
                        bool? result = null;
                        // With the flag false as set above, the SpecifyCredentials dialog is
                        // shown; the other branch uses a dialog with a confirmation field.
                        if (!optionSimpleCredential)
                        {
                            var dlg = new CommonUI.Dialogs.SpecifyCredentials();
                            dlg.Owner = this.RootVM.Hwnd;
                            var vm = new CommonUI.Dialogs.SpecifyCredentialsViewModel
                            {
                                Hwnd = dlg,
                                UserName = oldUserName,
                                UserPassword = oldPasswordInCleartex
                            };
                            dlg.DataContext = vm;
                            result = dlg.ShowDialog();
                            resultUserName = vm.UserName;
                            resultUserPassword = vm.UserPassword;
                        }
                        else
                        {
                            var dlg = new CommonUI.Dialogs.SpecifyCredentialsPassword();
                            dlg.Owner = this.RootVM.Hwnd;
                            var vm = new CommonUI.Dialogs.SpecifyCredentialPasswordViewModel
                            {
                                Hwnd = dlg,
                                UserName = oldUserName,
                                UserPassword = oldPasswordInCleartex,
                                ConfirmUserPassword = oldPasswordInCleartex
                            };
                            dlg.DataContext = vm;
                            result = dlg.ShowDialog();
                            resultUserName = vm.UserName;
                            resultUserPassword = vm.UserPassword;
                        }
                                            
                        // Cancel or close leaves Credential and CredChanged untouched, though both
                        // notifications below still fire.
                        if (result.HasValue && result == true)
                        {
                            // A blank user name clears Credential, which CredentialDispl then
                            // shows as the default-credential text.
                            if (string.IsNullOrWhiteSpace(resultUserName))
                            {
                                Credential = string.Empty;
                                CredChanged = true;
                                this.RootVM.Update();
                            }
                            else
                            {
                                System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                                System.Xml.XmlElement vxml = (XmlElement)xml.AppendChild(xml.CreateElement("Credentials"));
                                vxml.SetAttribute("U", resultUserName ?? "");
                                string tmpPasswordInCleartext = resultUserPassword ?? "";
                                string newUserPassword = string.Empty;
                                // Example: reopening a stored credential and clicking OK without
                                // touching the password returns "********", so the existing P
                                // value is copied over unchanged. A typed password equal to the
                                // mask is treated the same way.
                                if (tmpPasswordInCleartext == "********")
                                {
                                    // item is unchanged, resultUserPassword ist just the number of (invisble cleartext) characters
                                    newUserPassword = oldPasswordSecured;
                                }
                                else
                                {
                                    // A new cleartext password is marked with the toencode
                                    // attribute and passed through DiffieHellman.EcDiffieHellman
                                    // before being stored in P.
                                    vxml.SetAttribute("toencode", "{C809066D-636A-4CA4-ABA6-6E92BF388B51}");
                                    newUserPassword = Cyverex.PolicyManager.Common.DiffieHellman.EcDiffieHellman(tmpPasswordInCleartext);
                                }
                                vxml.SetAttribute("P", newUserPassword);

                                // OuterXml carries no declaration, so the UTF-16 prefix is added
                                // to match the checks above. The element has no content, so it
                                // serializes self-closing and ends with "/>".
                                Credential = "<?xml version=\"1.0\" encoding=\"utf-16\"?>" + xml.OuterXml;
                                CredChanged = true;
                                this.RootVM.Update();
                            }
                        }

                        OnNotifyPropertyChanged("Credential");        
                        OnNotifyPropertyChanged("CredentialDispl");
                    }
                    catch (Exception ex4)
                    {
                        PM.GetLog().Trace(ex4, "ValuePickerCommand()>>");
                    }
                },
                    
                () => { return true; });
            }
        }

        /// <summary>
        /// Turns a distinguished name made of DC= parts into a dotted name. For example,
        /// "DC=corp,DC=example,DC=com" gives "corp.example.com". A path not starting with DC=
        /// yields an empty string. Components not starting with DC=, including ones with a space
        /// after the comma, are skipped.
        /// </summary>
        [XmlIgnore]
        public string? PathDispl
        {
            get
            {
                if(!String.IsNullOrWhiteSpace(Path) && Path.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    StringBuilder path = new StringBuilder();
                    foreach(var v in Path.Split(','))
                    {
                        if(v.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (path.Length > 0)
                            {
                                path.Append(".");
                            }
                            path.Append(v.Substring(3));
                        }
                    }
                    return path.ToString();
                }
                return string.Empty;
            }
        }

        [XmlIgnore]
        string? _dc = null;
        [XmlAttribute("Dc")]
        public string? Dc
        {
            get => _dc;
            // Always raises Dc, and calls RootVM.Update only once DcControlDisabled is false; that
            // call expects RootVM to be set.
            set
            {
                _dc = value;
                OnNotifyPropertyChanged("Dc");
                if(!this.DcControlDisabled)
                {
                    this.RootVM.Update();
                }
            }
        }

        [XmlAttribute("AlternativeDc")]
        public string? AlternativeDc { get; set; }

        [XmlAttribute("Credential")]
        public string? Credential { get; set; }

        /// <summary>
        /// Not persisted; drives DomainColor, which returns red when it is true and black
        /// otherwise. Neither raises PropertyChanged.
        /// </summary>
        [XmlIgnore]
        public Boolean CantFindDc { get; set; }
        public Brush DomainColor
        {
            get
            {
                if(this.CantFindDc)
                {
                    return Brushes.Red;
                }
                else
                {
                    return Brushes.Black;
                }
            }
        }

        /// <summary>
        /// Shows only the U attribute of a credential in the expected form. Null, empty or other
        /// strings, or a parse failure, fall back to "&lt;Use Default Credential&gt;".
        /// </summary>
        [XmlIgnore]
        public string? CredentialDispl
        {
            get
            {
                string? currentValue = this.Credential;
                if (currentValue != null && currentValue.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && currentValue.EndsWith("/>"))
                {
                    try
                    {
                        using (XmlReader reader = XmlReader.Create(new StringReader(currentValue)))
                        {
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");
                            string resultUserName = reader.ReadContentAsString();

                            return string.Format("{0}", resultUserName);
                        }
                    }
                    catch(Exception ex)
                    {
                        PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                    }
                }
                return "<Use Default Credential>";
            }
        }

        bool _exclude = false;
        [XmlAttribute("Exclude")]
        public Boolean Exclude
        {
            get => _exclude;
            // Unlike the Dc setter, this one checks RootVM for null, so deserialization can assign
            // it before RootVM is set without calling Update.
            set
            {
                _exclude = value;
                OnNotifyPropertyChanged("Exclude");
                if (this.RootVM != null)
                {
                    this.RootVM.Update();
                }
            }
        }

        [XmlAttribute("Tag")]
        public string? Tag { get; set; }
    }

    /// <summary>
    /// Each node is written as a repeated Node element directly under RootNode, with no wrapping
    /// list element.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "RootNode")]
    public class DomainToDCControlRootNode
    {
        /// <summary>
        /// Built once for the type and shared by FromXml and ToXml.
        /// </summary>
        [XmlIgnore]
        private static XmlSerializer _serializer = new XmlSerializer(typeof(DomainToDCControlRootNode));

        [XmlElement("Node")]
        public List<DomainToDCControlNode>? Children { get; set; } = null;

        /// <summary>
        /// Prohibits DTD processing while reading; XmlSerializer throws InvalidOperationException
        /// on malformed input.
        /// </summary>
        public static DomainToDCControlRootNode? FromXml(string strXml)
        {
            using (XmlTextReader reader = new XmlTextReader(new StringReader(strXml)) { DtdProcessing = DtdProcessing.Prohibit })
            {
                return _serializer.Deserialize(reader) as DomainToDCControlRootNode; ;
            }
        }

        /// <summary>
        /// Writes the UTF-16 declaration by hand and sets OmitXmlDeclaration so the writer adds no
        /// second one. The result starts with the same declaration the Credential strings use.
        /// </summary>
        public string ToXml()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(@"<?xml version=""1.0"" encoding=""utf-16""?>");
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                Encoding = System.Text.Encoding.Unicode,
                OmitXmlDeclaration = true
            };
            // Disposing the writer flushes it before the builder is read.
            using (var xw = System.Xml.XmlWriter.Create(builder, settings))
            {
                _serializer.Serialize(xw, this);
            }
            return builder.ToString();
        }
    }

}
