/*
 * Backs a dialog that edits one forest's settings: global catalog server, alternate global
 * catalog, default suffix, stored credential, and an Exchange management option. The constructor
 * works on the object returned by ObjectCopier.Clone and exposes it as ManagedForest. The Exchange
 * option is held in its own field and is not written into that object here. For local forests the
 * constructor builds a dotted domain list from RootVM's nodes, which feeds Suffixes and the
 * default domain. Credentials are kept as one XML string with U and P attributes, which ChangeCred
 * writes and both CredentialDispl and ChangeCred read back. OK and Delete both close the window
 * with DialogResult true; DeleteForestFlag tells them apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManagerUI.Dialogs.SelectDCDialog;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
	internal class ForestSettingsVM : VMBase
	{
		/// <summary>
		/// Every forest property setter in this class writes into this object, not into the
		/// instance passed to the constructor.
		/// </summary>
		private ManagedForest _managedForest;

		private string defaultDomain;

		private bool _manualGCEnter;

		/// <summary>
		/// Seeded from the passed-in forest's ExchangeMgmt and changed only through
		/// ExchangeManagement.
		/// </summary>
		private ManagedForestsOptions exchangeManagement;

		public Window Hwnd { get; set; }

		public string Caption => "Configure '" + _managedForest.Forest + "' forest settings";

		/// <summary>
		/// Keeps the default domain found by the constructor; later DefaultDomain sets do not
		/// change it.
		/// </summary>
		public string DefaultDomainInitial { get; set; }

		public ManagedDomainsVM RootVM { get; set; }

		public ManagedForest ManagedForest => _managedForest;

		public bool ExchangedAPIPowered { get; set; }

		public ForestSettingsVM(Window hwnd, ManagedForest managedForest, ManagedDomainsVM rootVM)
		{
			_managedForest = ObjectCopier.Clone(managedForest);
			Hwnd = hwnd;
			ManualGCEnter = true;
			RootVM = rootVM;
			// Reads ExchangeMgmt from the passed-in parameter rather than from the object it was
			// cloned into.
			ExchangeManagement = managedForest.ExchangeMgmt;
			_domains = new List<string>();
			// Non-local forests, or a root without children, leave _domains empty and
			// DefaultDomain null, which collapses the default domain controls.
			if (!managedForest.IsLocalForest || RootVM.Children == null || RootVM.Children.Count <= 0)
			{
				return;
			}
			// Only nodes whose Forest matches this forest are used; ToList copies Children before
			// filtering.
			foreach (ManagedDomainNode current in RootVM.Children.ToList().FindAll((ManagedDomainNode z) => z.Forest == _managedForest.Forest))
			{
				// Only distinguished-name style domains are converted; nodes in any other form are
				// skipped and never added to _domains.
				if (!string.IsNullOrWhiteSpace(current.Domain) && current.Domain.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
				{
					StringBuilder stringBuilder = new StringBuilder();
					string[] array = current.Domain.Split(',');
					foreach (string part in array)
					{
						if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
						{
							if (stringBuilder.Length > 0)
							{
								stringBuilder.Append(".");
							}
							// Drops the three-character "DC=" prefix and joins the parts with
							// dots, so "DC=corp,DC=example,DC=com" becomes "corp.example.com".
							// Parts without that prefix, such as "OU=x", are skipped.
							stringBuilder.Append(part.Substring(3));
						}
					}
					string domain = stringBuilder.ToString();
					_domains.Add(domain);
					// If several matching nodes are marked default, the last one in the list wins.
					if (current.IsDefault)
					{
						DefaultDomain = domain;
						DefaultDomainInitial = domain;
					}
				}
			}
		}

		public Visibility ShowDefaultDomainControls
		{
			get
			{
				if (string.IsNullOrWhiteSpace(DefaultDomain))
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		public string DefaultDomain
		{
			get
			{
				return defaultDomain;
			}
			set
			{
				defaultDomain = value;
				Notify("DefaultDomain");
			}
		}

		public bool ManualGCEnter
		{
			get
			{
				return _manualGCEnter;
			}
			set
			{
				_manualGCEnter = value;
				Notify("ManualGCEnter");
			}
		}

		/// <summary>
		/// Returns the static collection owned by AddManagedForestVM, so both view models bind to
		/// the same instance.
		/// </summary>
		public MTObservableCollection<KeyValuePair<string, ManagedForestsOptions>> ExchangeManagementOptions
		{
			get
			{
				return AddManagedForestVM.S_exchangeManagementOptions;
			}
		}

		public Visibility ExchangeLabelManagementVisibility
		{
			get
			{
				if (RootVM != null && RootVM.Hwnd is View.ConfigurationWizard)
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		/// <summary>
		/// This and ExchangeManagementStaticVisibility are complementary outside the configuration
		/// wizard: ExchangedAPIPowered shows the static one and hides this one. Inside the wizard
		/// both are collapsed.
		/// </summary>
		public Visibility ExchangeManagementVisibility
		{
			get
			{
				if (RootVM != null && RootVM.Hwnd is View.ConfigurationWizard)
				{
					return Visibility.Collapsed;
				}
				if (ExchangedAPIPowered)
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		public Visibility ExchangeManagementStaticVisibility
		{
			get
			{
				if (RootVM != null && RootVM.Hwnd is View.ConfigurationWizard)
				{
					return Visibility.Collapsed;
				}
				if (ExchangedAPIPowered)
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}

		public ManagedForestsOptions ExchangeManagement
		{
			get
			{
				return exchangeManagement;
			}
			set
			{
				exchangeManagement = value;
				Notify("ExchangeManagement");
			}
		}

		public string ForestGC
		{
			get
			{
				return _managedForest.GCServer;
			}
			set
			{
				_managedForest.GCServer = value;
				Notify("ForestGC");
			}
		}

		public Visibility ClearAltDCVisibility
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(AltForestGC))
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Each read of a command property builds a new RCommand, and every one in this class can
		/// always execute.
		/// </summary>
		public ICommand ClearAltDC => new RCommand(delegate
		{
			AltForestGC = string.Empty;
			// The setter already raises AltForestGC. ClearAltDCVisibility is derived from it, so
			// it has to be raised separately for the clear button to hide.
			Notify("AltForestGC");
			Notify("ClearAltDCVisibility");
			RootVM.Update();
		}, () => true);

		public string AltForestGC
		{
			get
			{
				return _managedForest.AltGCServer;
			}
			set
			{
				_managedForest.AltGCServer = value;
				Notify("AltForestGC");
			}
		}

		public string DefaultSuffix
		{
			get
			{
				return _managedForest.DefaultSuffix;
			}
			set
			{
				_managedForest.DefaultSuffix = value;
				Notify("DefaultSuffix");
			}
		}

		public string CredentialDispl
		{
			get
			{
				string forestCredential = ForestCredential;
				// Only strings in the exact format ChangeCred writes are parsed: the utf-16
				// declaration immediately followed by a Credentials element that ends in "/>".
				// OuterXml of the attribute-only element ends in " />", so the check passes.
				if (forestCredential != null && forestCredential.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && forestCredential.EndsWith("/>"))
				{
					try
					{
						using (XmlReader xmlReader = XmlReader.Create(new StringReader(forestCredential)))
						{
							xmlReader.ReadToFollowing("Credentials");
							xmlReader.MoveToAttribute("U");
							return string.Format("{0}", xmlReader.ReadContentAsString());
						}
					}
					catch (Exception ex)
					{
						PM.GetLog().Trace(ex, "[CredentialDispl failed]");
					}
				}
				// Reached for null, empty or differently shaped credentials and after a parse
				// error, so a cleared credential shows this text.
				return "<Use Default Credential>";
			}
		}

		public string ForestCredential
		{
			get
			{
				return _managedForest.Credential;
			}
			set
			{
				_managedForest.Credential = value;
				Notify("ForestCredential");
			}
		}

		public bool CredChanged
		{
			get
			{
				return _managedForest.CredChanged;
			}
			set
			{
				_managedForest.CredChanged = value;
				Notify("CredChanged");
			}
		}

		/// <summary>
		/// Mirrors DefaultSuffixComboboxVisibility: a free-text box when no suffixes are known,
		/// otherwise a combobox. Each check rebuilds the Suffixes list.
		/// </summary>
		public Visibility DefaultSuffixTextBoxVisibility
		{
			get
			{
				if (Suffixes != null)
				{
					if (Suffixes.Count != 0)
					{
						return Visibility.Collapsed;
					}
					return Visibility.Visible;
				}
				return Visibility.Visible;
			}
		}

		public Visibility DefaultSuffixComboboxVisibility
		{
			get
			{
				if (Suffixes != null && Suffixes.Count > 0)
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Lists domain controllers of the forest's root domain, with IsSelectGc set, in a modal
		/// dialog owned by the root view's window.
		/// </summary>
		public ICommand ChangeDC => new RCommand(delegate
		{
			string parentDomain = ManagedForest.RootDomain;
			SelectDCDialogView selectDCDialogView = new SelectDCDialogView();
			SelectDCDialogViewModel selectDCDialogViewModel = new SelectDCDialogViewModel(selectDCDialogView, parentDomain)
			{
				IsSelectGc = true
			};
			selectDCDialogView.DataContext = selectDCDialogViewModel;
			selectDCDialogView.Owner = RootVM.Hwnd;
			bool? dialogResult = selectDCDialogView.ShowDialog();
			// Cancelling or picking nothing leaves ForestGC unchanged.
			if (dialogResult == true && !string.IsNullOrWhiteSpace(selectDCDialogViewModel.SelectedDC))
			{
				ForestGC = selectDCDialogViewModel.SelectedDC;
				Notify("ForestGC");
			}
		}, () => true);

		/// <summary>
		/// Same flow as ChangeDC, but the selection goes to AltForestGC.
		/// </summary>
		public ICommand AltChangeDC => new RCommand(delegate
		{
			string parentDomain = ManagedForest.RootDomain;
			SelectDCDialogView selectDCDialogView = new SelectDCDialogView();
			SelectDCDialogViewModel selectDCDialogViewModel = new SelectDCDialogViewModel(selectDCDialogView, parentDomain)
			{
				IsSelectGc = true
			};
			selectDCDialogView.DataContext = selectDCDialogViewModel;
			selectDCDialogView.Owner = RootVM.Hwnd;
			bool? dialogResult = selectDCDialogView.ShowDialog();
			if (dialogResult == true && !string.IsNullOrWhiteSpace(selectDCDialogViewModel.SelectedDC))
			{
				AltForestGC = selectDCDialogViewModel.SelectedDC;
				Notify("AltForestGC");
			}
		}, () => true);

		public ICommand ChangeCred => new RCommand(delegate
		{
			try
			{
				bool confirmPassword = false;
				string userName = string.Empty;
				string userPassword = string.Empty;
				string encodedPassword = string.Empty;
				string forestCredential = ForestCredential;
				// The dialog is prefilled only when the stored credential has the format checked
				// here; otherwise it opens blank.
				if (forestCredential != null && forestCredential.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && forestCredential.EndsWith("/>"))
				{
					try
					{
						using (XmlReader xmlReader = XmlReader.Create(new StringReader(forestCredential)))
						{
							xmlReader.ReadToFollowing("Credentials");
							xmlReader.MoveToAttribute("U");
							userName = xmlReader.ReadContentAsString();
							xmlReader.MoveToAttribute("P");
							encodedPassword = xmlReader.ReadContentAsString();
							userPassword = "********";
						}
					}
					catch (Exception ex)
					{
						PM.GetLog().Trace(ex, "[ChangeCred failed]");
					}
				}
				string newUserName = string.Empty;
				string newPassword = string.Empty;
				bool? val;
				if (!confirmPassword)
				{
					SpecifyCredentials specifyCredentials = new SpecifyCredentials
					{
						Owner = Hwnd
					};
					SpecifyCredentialsViewModel specifyCredentialsViewModel = new SpecifyCredentialsViewModel
					{
						Hwnd = specifyCredentials,
						UserName = userName,
						UserPassword = userPassword
					};
					specifyCredentials.DataContext = specifyCredentialsViewModel;
					val = specifyCredentials.ShowDialog();
					newUserName = specifyCredentialsViewModel.UserName;
					newPassword = specifyCredentialsViewModel.UserPassword;
				}
				else
				{
					SpecifyCredentialsPassword specifyCredentialsPassword = new SpecifyCredentialsPassword
					{
						Owner = Hwnd
					};
					SpecifyCredentialPasswordViewModel specifyCredentialPasswordViewModel = new SpecifyCredentialPasswordViewModel
					{
						Hwnd = specifyCredentialsPassword,
						UserName = userName,
						UserPassword = userPassword,
						ConfirmUserPassword = userPassword
					};
					specifyCredentialsPassword.DataContext = specifyCredentialPasswordViewModel;
					val = specifyCredentialsPassword.ShowDialog();
					newUserName = specifyCredentialPasswordViewModel.UserName;
					newPassword = specifyCredentialPasswordViewModel.UserPassword;
				}
				if (val.HasValue && val == true)
				{
					// A blank user name clears the credential entirely, so CredentialDispl falls
					// back to its default text. It still counts as a change.
					if (string.IsNullOrWhiteSpace(newUserName))
					{
						ForestCredential = string.Empty;
						CredChanged = true;
					}
					else
					{
						XmlDocument xmlDocument = new XmlDocument();
						XmlElement xmlElement = (XmlElement)xmlDocument.AppendChild(xmlDocument.CreateElement("Credentials"));
						xmlElement.SetAttribute("U", newUserName ?? "");
						string password = newPassword ?? "";
						string passwordValue = string.Empty;
						// Example: the user edits only the name and leaves "********". P then
						// reuses encodedPassword exactly as read, with no toencode attribute and
						// no call to DiffieHellman.EcDiffieHellman.
						if (password == "********")
						{
							passwordValue = encodedPassword;
						}
						else
						{
							// New passwords are stored as the value returned by
							// DiffieHellman.EcDiffieHellman, and the element carries this fixed
							// toencode attribute.
							xmlElement.SetAttribute("toencode", "{C809066D-636A-4CA4-ABA6-6E92BF388B51}");
							passwordValue = DiffieHellman.EcDiffieHellman(password);
						}
						xmlElement.SetAttribute("P", passwordValue);
						ForestCredential = $"<?xml version=\"1.0\" encoding=\"utf-16\"?>{xmlDocument.OuterXml}";
						CredChanged = true;
					}
				}
				// Raised even when the dialog was cancelled, which just refreshes the bound text
				// with the current value.
				Notify("ForestCredential");
				Notify("CredentialDispl");
			}
			catch (Exception ex2)
			{
				PM.GetLog().Trace(ex2, "ValuePickerCommand()>>");
			}
		}, () => true);

		/// <summary>
		/// Set only by DeleteForestCommand; lets the caller tell a delete apart from OK, since both
		/// end with DialogResult true.
		/// </summary>
		public bool DeleteForestFlag { get; set; }

		/// <summary>
		/// Deletion is offered only for forests with IsManualAdded set.
		/// </summary>
		public Visibility DeleteForestCommandVisibility
		{
			get
			{
				if (!_managedForest.IsManualAdded)
				{
					return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		/// <summary>
		/// Passes a fixed article address to Process.Start, which hands it to the system's default
		/// handler.
		/// </summary>
		public ICommand GoToKb4411856186893 => new RCommand(delegate
		{
			System.Diagnostics.Process.Start("https://support.vendor.example/hc/en-us/articles/4411856186893");
		}, () => true);

		public ICommand DeleteForestCommand => new RCommand(delegate
		{
			MessageBoxResult messageBoxResult = FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDeleteForest);
			if (messageBoxResult == MessageBoxResult.Yes)
			{
				DeleteForestFlag = true;
				// Uses the same true result as OK, so DeleteForestFlag is what marks the outcome
				// as a delete.
				Hwnd.DialogResult = true;
				Hwnd.Close();
			}
		}, () => true);

		public ICommand OKCommand => new RCommand(delegate
		{
			Hwnd.DialogResult = true;
			Hwnd.Close();
		}, () => true);

		public List<string> Domains => _domains;

		/// <summary>
		/// Rebuilt on every read, in this order: non-blank UPN suffixes, then domains, the dotted
		/// root domain and the default suffix. Each later entry is added only if no
		/// case-insensitive match is already present.
		/// </summary>
		public List<string> Suffixes
		{
			get
			{
				List<string> list = new List<string>((from a in _managedForest.UPNSuffixes
				where !string.IsNullOrWhiteSpace(a)
				select a).ToList() ?? new List<string>());
				string rootDomain = _managedForest.RootDomain;
				foreach (string domain in Domains)
				{
					if (!list.Contains(domain, StringComparer.OrdinalIgnoreCase))
					{
						list.Add(domain);
					}
				}
				if (!string.IsNullOrWhiteSpace(rootDomain))
				{
					string dottedRootDomain = rootDomain;
					// The IndexOf check is case-sensitive. "DC=corp,DC=com" becomes "corp.com",
					// while a root domain already in dotted form passes through unchanged.
					if (dottedRootDomain.IndexOf("DC=") != -1)
					{
						dottedRootDomain = string.Join(".", (from z in rootDomain.Split(',')
						select z.Replace("DC=", "")).ToList());
					}
					if (!list.Contains(dottedRootDomain, StringComparer.OrdinalIgnoreCase))
					{
						list.Add(dottedRootDomain);
					}
				}
				// Adding the current default suffix keeps a previously saved value selectable in
				// the combobox even when it matches no known suffix or domain.
				if (!string.IsNullOrWhiteSpace(_managedForest.DefaultSuffix))
				{
					string defaultSuffix = _managedForest.DefaultSuffix;
					if (!list.Contains(defaultSuffix, StringComparer.OrdinalIgnoreCase))
					{
						list.Add(defaultSuffix);
					}
				}

				return list;
			}
		}

		/// <summary>
		/// Filled only by the constructor and exposed through Domains, which returns this same
		/// list.
		/// </summary>
		private List<string> _domains { get; set; }

		private void Update()
		{
		}
	}
}
