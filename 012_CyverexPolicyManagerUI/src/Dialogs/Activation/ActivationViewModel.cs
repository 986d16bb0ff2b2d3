/*
 * Collects details about the local installation and the management server, and reports them for
 * trial activation, license install and activation-code entry. Each flow builds a short signature,
 * an extension-code string that starts with the host name or FQDN. GetMeta and, when the Office
 * 365 extension is enabled, cached CheckSettings details are appended. The signature is cut to 255
 * characters and sent with the JSON from GetMData through SendInstallationData, or written into a
 * password-protected zip for manual activation. Slow server and PowerShell calls run on background
 * tasks. Their continuations return to the UI synchronization context to clear IsBusy and show
 * results. The Activate, manual, install and enter-code commands run only while ReadAndAccept is
 * true.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.ViewModels;
using Cyverex.PolicyManagerUI.Properties;
using Cyverex.PolicyManagerUI.Register;
using Ionic.Zip;
using Microsoft.Graph;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace Cyverex.PolicyManagerUI.Dialogs.Activation
{
	partial class ActivationViewModel : VMBase
	{
		/// <summary>
		/// Parent view model whose CommunicationManager handles every server call here (settings,
		/// extensions, license setup, codes).
		/// </summary>
		private ConfigWindowViewModel _parentVM;
		/// <summary>
		/// Filled by string.Format as company folder, product folder, then file name; passing an
		/// empty last argument yields a path ending in a backslash.
		/// </summary>
		private const string RelativePathFormat = "Cyverex Software\\{0}\\{1}";

		/// <summary>
		/// Dialog window bound to this view model; it owns the child dialogs and message boxes, and
		/// is closed with DialogResult true after a successful license or code.
		/// </summary>
		public Window Hwnd { get; set; }

		/// <summary>
		/// With send set, the "Install" report starts at once, so construction must happen on a
		/// thread with a SynchronizationContext, as Send requires.
		/// </summary>
		public ActivationViewModel(ConfigWindowViewModel parentVM, bool send = false)
		{
			_parentVM = parentVM;
			if (send)
				Send();
		}

		/// <summary>
		/// Reports an "Install" event of type "TRIAL-ADMIN" with empty company and email on a
		/// background task. Errors are only logged. The caller must have a SynchronizationContext,
		/// because TaskScheduler.FromCurrentSynchronizationContext throws without one.
		/// </summary>
		public void Send()
		{
			Task.Factory.StartNew(() =>
			{
				string strMeta = string.Empty;
				try
				{
					string serverId = _parentVM.CommunicationManager.GetServerId();
					var exts = _parentVM.CommunicationManager.GetExtensionsData();
					var sysEnv = new SystemEnvironment();
					// Without a server id, SystemEnvironment keeps its own SystemId.
					if (serverId != null)
						sysEnv.SystemId = serverId;
					if (exts != null)
					{
						StringBuilder signature = new StringBuilder();
						signature.Append(sysEnv.HostName);
						// Only enabled extensions are added, each as ";" plus its EncodeExt
						// letter. For example, host "srv01" with AD and Windows enabled and
						// GetMeta returning "[AD=120]" gives "srv01;A;W[AD=120]".
						foreach (var ext in exts)
							if (_parentVM.CommunicationManager.GetExtStatus(ext.ExtId))
							{
								signature.Append(';');
								signature.Append(EncodeExt(ext.ExtId));
							}
						// GetMeta is only appended when extension data was returned; if exts is
						// null, Short is sent empty.
						signature.Append(GetMeta());
						strMeta = signature.ToString();
					}
					// Short is capped at 255 characters by Math.Min; a shorter signature is sent
					// whole.
					SendInstallationData.Update(sysEnv, "Install", "TRIAL-ADMIN", new Register.LicenseContacts { Company = string.Empty, Email = string.Empty }, new MetaDataHolder
					{
						Key = string.Empty,
						Short = strMeta.Substring(0, Math.Min(strMeta.Length, 255)),
						Full = GetMData(sysEnv, string.Empty)
					});
				}
				catch (Exception err)
				{
					Cyverex.PolicyManager.Common.PM.GetLog().Trace(err, "Send>>");
				}
			}).ContinueWith(x =>
			{
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Each read of this property builds a new RCommand. The command asks for contact details,
		/// then sends an activation request with contacts, signature and installation JSON.
		/// </summary>
		public ICommand ActivateCommand => new RCommand(() =>
		{
			string email = string.Empty;
			PolicyManagerSettings settings = _parentVM.CommunicationManager.GetSettings();
			if (settings != null && !string.IsNullOrWhiteSpace(settings.SmtpNotify))
				email = settings.SmtpNotify;

			var dlgEmail = new ActivationForm();
			dlgEmail.Owner = Hwnd;
			var emailVM = new ActivationFormViewModel
			{
				Hwnd = dlgEmail,
				Email = email
			};
			dlgEmail.DataContext = emailVM;
			if (dlgEmail.ShowDialog() == true)
			{
				// A cancelled dialog or an empty email ends the command without contacting anyone.
				if (_parentVM == null || string.IsNullOrWhiteSpace(emailVM.Email))
					return;

				// A trimmed company name is looked up as a "LicenseCompany_" parameter; any
				// exception from that lookup is swallowed so activation continues.
				if (!string.IsNullOrWhiteSpace(emailVM.Company))
				{
					try
					{
						string paramCompany = _parentVM.CommunicationManager.GetParameterContent("LicenseCompany_" + emailVM.Company.Trim());
					}
					catch
					{
					}
				}

				// office365Enabled is set while the signature is built and read later inside the
				// background task, so the signature must be built first.
				string strMeta = string.Empty;
				bool office365Enabled = false;
				try
				{
					string serverId = _parentVM.CommunicationManager.GetServerId();
					var exts = _parentVM.CommunicationManager.GetExtensionsData();
					var sysEnv = new SystemEnvironment();
					if (serverId != null)
						sysEnv.SystemId = serverId;
					if (exts != null)
					{
						StringBuilder signature = new StringBuilder();
						signature.Append(sysEnv.HostName);
						foreach (var ext in exts)
							if (_parentVM.CommunicationManager.GetExtStatus(ext.ExtId))
							{
								signature.Append(';');
								signature.Append(EncodeExt(ext.ExtId));
								// For Office 365 the UPN suffix setting is appended in
								// parentheses, e.g. "srv01;O(example.org)", or "()" when settings
								// exist without that entry.
								if (ext.ExtId == "Office365Ext")
								{
									office365Enabled = true;
									var extSettings = _parentVM.CommunicationManager.GetExtSettings("Office365Ext");
									if (extSettings != null)
									{
										signature.Append("(");
										var valSuffix = extSettings.Find(n => n.Id == "Office365_UNPSuffix");
										if (valSuffix != null)
											signature.Append(valSuffix.Val);
										signature.Append(")");
									}
								}
							}
						strMeta = signature.ToString();
					}

					// GetMeta runs a PowerShell Active Directory query, and CheckSettings is a
					// server call, so both run off the UI thread.
					Task.Factory.StartNew(() =>
					{
						IsBusy = true;
						strMeta += GetMeta();
						if (office365Enabled)
						{
							try
							{
								// Office365Additional acts as a cache: CheckSettings is called
								// only while it is blank, and Details are stored only when Result
								// is true.
								if (string.IsNullOrWhiteSpace(Office365Additional))
								{
									var res = _parentVM.CommunicationManager.CheckSettings("Office365Ext", string.Empty);
									if (res != null && res.Result)
										Office365Additional = res.Details;
								}
								strMeta += Office365Additional;
							}
							catch (Exception lex)
							{
								System.Diagnostics.Trace.WriteLine(lex.Message);
							}
						}

						// The company and email come from the form, unlike Send, which reports
						// empty contacts.
						SendInstallationData.Activate(sysEnv, new Register.LicenseContacts { Company = emailVM.Company, Email = emailVM.Email }, new MetaDataHolder
						{
							Key = string.Empty,
							Short = strMeta.Substring(0, Math.Min(strMeta.Length, 255)),
							Full = GetMData(sysEnv, string.Empty)
						});
					}).ContinueWith(x =>
					{
						// The continuation runs on the captured UI context, so clearing IsBusy and
						// showing the message box happen on the dispatcher thread.
						IsBusy = false;
						FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.Activaction_SendSuccess);
					}, TaskScheduler.FromCurrentSynchronizationContext());
				}
				catch (Exception err)
				{
					Cyverex.PolicyManager.Common.PM.GetLog().Trace(err, "ActivateCommand>>");
				}
			}
		}, () => ReadAndAccept);

		/// <summary>
		/// Opens the trial activation web page with the shell; a failure to start it is shown in an
		/// error box instead of propagating.
		/// </summary>
		public ICommand GoTrialAct => new RCommand(() =>
			 {
				 try
				 {
					 Process.Start("https://www.vendor.example/trialactivation/");
				 }
				 catch (Exception exp)
				 {
					 FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, exp.Message);
				 }
			 }, () => true);

		/// <summary>
		/// Manual activation for machines that cannot send the data themselves: it writes an
		/// encrypted activate.trial file and an instructions text file, then opens both.
		/// </summary>
		public ICommand GoTrialManualAct => new RCommand(() =>
		{
			try
			{
				string email = string.Empty;
				PolicyManagerSettings settings = _parentVM.CommunicationManager.GetSettings();
				if (settings != null && !string.IsNullOrWhiteSpace(settings.SmtpNotify))
					email = settings.SmtpNotify;

				var dlgEmail = new ActivationForm();
				dlgEmail.Owner = Hwnd;
				// IgnoreCheckEmail is passed to the form here, unlike ActivateCommand.
				var emailVM = new ActivationFormViewModel
				{
					Hwnd = dlgEmail,
					Email = email,
					IgnoreCheckEmail = true
				};
				dlgEmail.DataContext = emailVM;
				if (dlgEmail.ShowDialog() == true)
				{
					if (_parentVM == null || string.IsNullOrWhiteSpace(emailVM.Email))
						return;

					// strid stays empty unless the server returned an id, because GetToken is only
					// called after SystemId is assigned.
					string strid = string.Empty;
					string strMeta = string.Empty;
					string sFqdn = string.Empty;
					try
					{
						// Here the signature starts with the FQDN, not HostName; GetFQDN itself
						// returns an empty string when its lookup fails.
						sFqdn = GetFQDN();
					}
					catch (Exception ex)
					{
						Cyverex.PolicyManager.Common.PM.GetLog().Trace(ex, "ActivateCommand>>");
					}

					bool office365Enabled = false;
					try
					{
						string serverId = _parentVM.CommunicationManager.GetServerId();
						var exts = _parentVM.CommunicationManager.GetExtensionsData();
						var sysEnv = new SystemEnvironment();
						if (serverId != null)
						{
							sysEnv.SystemId = serverId;
							strid = sysEnv.GetToken();
						}

						if (exts != null)
						{
							StringBuilder signature = new StringBuilder();
							signature.Append(sFqdn);
							foreach (var ext in exts)
								if (_parentVM.CommunicationManager.GetExtStatus(ext.ExtId))
								{
									signature.Append(';');
									signature.Append(EncodeExt(ext.ExtId));
									if (ext.ExtId == "Office365Ext")
									{
										office365Enabled = true;
										var extSettings = _parentVM.CommunicationManager.GetExtSettings("Office365Ext");
										if (extSettings != null)
										{
											signature.Append("(");
											var valSuffix = extSettings.Find(n => n.Id == "Office365_UNPSuffix");
											if (valSuffix != null)
												signature.Append(valSuffix.Val);
											signature.Append(")");
										}
									}
								}
							strMeta = signature.ToString();
						}
					}
					catch (Exception lex)
					{
						Cyverex.PolicyManager.Common.PM.GetLog().Trace(lex, "ActivateCommand>>");
					}
					string strFileInstruction = string.Empty;
					string strFile = string.Empty;
					string path = string.Empty;
					// strFileInstruction and path are captured by the continuation below, so it
					// sees the values this task assigned.
					Task.Factory.StartNew(() =>
					{
						IsBusy = true;
						string strAD = string.Empty;
						try
						{
							strAD = GetMeta();
						}
						catch
						{
						}
						strMeta += strAD;

						if (office365Enabled)
						{
							try
							{
								if (string.IsNullOrWhiteSpace(Office365Additional))
								{
									var res = _parentVM.CommunicationManager.CheckSettings("Office365Ext", string.Empty);
									if (res != null && res.Result)
										Office365Additional = res.Details;
								}
								strMeta += Office365Additional;
							}
							catch (Exception lex)
							{
								System.Diagnostics.Trace.WriteLine(lex.Message);
							}
						}

						// Without a ProgramData variable no files are written, and path and
						// strFileInstruction stay empty.
						var programData = Environment.GetEnvironmentVariable("ProgramData");
						if (!string.IsNullOrWhiteSpace(programData))
						{
							path = Path.Combine(programData, string.Format(RelativePathFormat, "AdminAssistant", string.Empty));
							// The path is built with an empty last segment, so it ends in a
							// backslash and the file names can be appended directly, e.g.
							// "C:\ProgramData\Cyverex Software\AdminAssistant\activate.trial".
							strFile = path + "activate.trial";
							strFileInstruction = path + "Activation Instructions.txt";
							if (!Directory.Exists(path))
								Directory.CreateDirectory(path);

							// The zip holds one entry, activate.txt, stored as UTF-16 text.
							using (ZipFile zip1 = new ZipFile())
							{
								string strData = string.Format("ID:{0}\r\nEmail:{1}\r\nCompany:{3}\r\nMeta:{2}\r\n", strid, emailVM.Email, strMeta.Substring(0, Math.Min(strMeta.Length, 255)), emailVM.Company);
								ZipEntry e = zip1.AddEntry("activate.txt", strData, System.Text.Encoding.Unicode);
								// The password must be set before Encryption and Save, so the
								// entry is written with WinZip AES-256 using the key from
								// BusinessRules.GetP.
								e.Password = BusinessRules.GetP();
								e.Encryption = EncryptionAlgorithm.WinZipAes256;
								zip1.Save(strFile);
							}
							// An existing instructions file is overwritten with the resource text
							// in UTF-16.
							File.WriteAllText(strFileInstruction, Cyverex.PolicyManagerUI.Properties.Resources.ActivateInstructions, Encoding.Unicode);
						}
					}).ContinueWith(x =>
					{
						// Process.Start on the folder path opens it in the shell, and on the .txt
						// file opens the default text viewer.
						IsBusy = false;
						Process.Start(path);
						Process.Start(strFileInstruction);
					}, TaskScheduler.FromCurrentSynchronizationContext());
				}
			}
			catch (Exception exp)
			{
				FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, exp.Message);
			}
		}, () => ReadAndAccept);

		/// <summary>
		/// Installs a license file. Files with the product tag are applied locally by
		/// LicenseValidator; all others are rewritten, sent to the server with SetupLicense, and
		/// reported.
		/// </summary>
		public ICommand InstallCommand => new RCommand(() =>
			{

				OpenFileDialog dialog = new OpenFileDialog();
				dialog.DefaultExt = Cyverex.CommonUI.Resources.LicenseFormat_Ext;
				dialog.Filter = Cyverex.CommonUI.Resources.LicenseFormat_SpecifyLicenseFile;
				dialog.CheckFileExists = true;
				dialog.CheckPathExists = true;
				if (dialog.ShowDialog() == true)
				{
					// The whole file is read as text; an empty or whitespace-only file is ignored
					// silently.
					string txt = File.ReadAllText(dialog.FileName);
					if (string.IsNullOrWhiteSpace(txt))
						return;

					// Matching is a plain ordinal substring check on the exact product tag; such a
					// file returns right after LicenseValidator, with no server call.
					if (txt.Contains("<Product>Cyverex Software | Admin Assistant</Product>"))
					{
						FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
						if (!LicenseValidator.ApplyNewLicense(dialog.FileName, versionInfo, AssemblyProduct))
							MessageBox.Show(Cyverex.CommonUI.Resources.FailedLicenseUpdate, AssemblyProduct, MessageBoxButton.OK, MessageBoxImage.Error);

						return;
					}

					// The DesignMode tag with value 0 is removed and the known key tag is
					// rewritten before the text reaches the server.
					if (txt.Contains("<DesignMode>0</DesignMode>"))
						txt = txt.Replace("<DesignMode>0</DesignMode>", "");
					if (txt.Contains("<Key>LEGACY_LICENSE_KEY_PLACEHOLDER</Key>"))
						txt = txt.Replace("<Key>LEGACY_LICENSE_KEY_PLACEHOLDER</Key>", "<Key>CURRENT_LICENSE_KEY_PLACEHOLDER</Key>");

					ExtractTag(txt, "<IssuedOn>");
					ExtractTag(txt, "<IssuedTo>");
					ExtractTag(txt, "<Additional>").Replace("\r", "").Replace("\n", "");
					// ExtractTag returns the first Key element's inner text, or an empty string,
					// which becomes the installKey in the report.
					string descr = ExtractTag(txt, "<Key>");
					string metaDescr = descr == null ? "" : descr;

					bool res = false;
					// res is written by the task and read by the continuation; the continuation
					// starts only after the task finishes, so the value is final. An exception
					// from SetupLicense is logged and leaves res false.
					Task.Factory.StartNew(() =>
					{
						IsBusy = true;
						try
						{
							res = _parentVM.CommunicationManager.SetupLicense(txt);
						}
						catch (Exception err)
						{
							Cyverex.PolicyManager.Common.PM.GetLog().Trace(err, "GoLicense>>");
						}
					}).ContinueWith(x =>
					{
						IsBusy = false;
						// On failure no report is sent and the dialog stays open.
						if (!res)
						{
							FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, Cyverex.CommonUI.Resources.FailedLicenseUpdate);
							return;
						}
						string mail = string.Empty, company = string.Empty;
						string customerId = string.Empty;
						// Contact email, company and customer id come from the first license
						// parameters with keys "ContactEmail", "Company" and "CustomerID"; missing
						// ones stay empty.
						var license = LicenseData.FromXml(txt);
						if (license != null && license.Params != null && license.Params.Length > 0)
						{
							var lic = license.Params.ToList().Find(z => z.Key == "ContactEmail");
							if (lic != null)
								mail = lic.Value;

							var licComp = license.Params.ToList().Find(z => z.Key == "Company");
							if (licComp != null)
								company = licComp.Value;

							var licIdCust = license.Params.ToList().Find(z => z.Key == "CustomerID");
							if (licIdCust != null)
								customerId = licIdCust.Value;
						}
						// Runs on the UI thread, where SendLicenseInstallKeyInfo may close Hwnd.
						SendLicenseInstallKeyInfo(metaDescr, company, mail, customerId);
					}, TaskScheduler.FromCurrentSynchronizationContext());
				}
			}, () => ReadAndAccept);

		/// <summary>
		/// Reports an "InstallKey" event of type "LICENSE-KEY" with the key text, contacts and
		/// customer id, then closes the dialog when the server no longer needs activation.
		/// </summary>
		private void SendLicenseInstallKeyInfo(string installKey, string company, string emaillic, string customerId)
		{
			string email = string.Empty;
			PolicyManagerSettings settings = _parentVM.CommunicationManager.GetSettings();
			// The server's SmtpNotify address wins; the email from the license is used only when
			// that setting is missing or blank.
			if (settings != null && !string.IsNullOrWhiteSpace(settings.SmtpNotify))
				email = settings.SmtpNotify;
			if (string.IsNullOrWhiteSpace(email))
				email = emaillic;

			string strMeta = string.Empty;
			bool office365Enabled = false;
			try
			{
				string serverId = _parentVM.CommunicationManager.GetServerId();
				var exts = _parentVM.CommunicationManager.GetExtensionsData();
				var sysEnv = new SystemEnvironment();
				if (serverId != null)
				{
					sysEnv.SystemId = serverId;
				}
				if (exts != null)
				{
					StringBuilder signature = new StringBuilder();
					signature.Append(sysEnv.HostName);
					foreach (var ext in exts)
						if (_parentVM.CommunicationManager.GetExtStatus(ext.ExtId))
						{
							signature.Append(';');
							signature.Append(EncodeExt(ext.ExtId));
							if (ext.ExtId == "Office365Ext")
							{
								office365Enabled = true;
								var extSettings = _parentVM.CommunicationManager.GetExtSettings("Office365Ext");
								if (extSettings != null)
								{
									signature.Append("(");
									var valSuffix = extSettings.Find(n => n.Id == "Office365_UNPSuffix");
									if (valSuffix != null)
										signature.Append(valSuffix.Val);
									signature.Append(")");
								}
							}
						}
					strMeta = signature.ToString();
				}

				// The report is built and sent on a dedicated thread. The lambda captures strMeta,
				// so GetMeta and Office 365 details are appended there, not on the UI thread.
				var thr = new Thread(() =>
				{
					strMeta += GetMeta();
					if (office365Enabled)
					{
						try
						{
							if (string.IsNullOrWhiteSpace(Office365Additional))
							{
								var res = _parentVM.CommunicationManager.CheckSettings("Office365Ext", string.Empty);
								if (res != null && res.Result)
									Office365Additional = res.Details;
							}
							strMeta += Office365Additional;
						}
						catch (Exception lex)
						{
							System.Diagnostics.Trace.WriteLine(lex.Message);
						}
					}
					SendInstallationData.Update(sysEnv, "InstallKey", "LICENSE-KEY", new Register.LicenseContacts { Company = company, Email = email }, new MetaDataHolder
					{
						Key = installKey,
						Short = strMeta.Substring(0, Math.Min(strMeta.Length, 255)),
						Full = GetMData(sysEnv, customerId)
					});
				});
				// The thread is named "Update" and runs at lowest priority. It is started only in
				// the branch below, after the dialog has closed.
				thr.Name = "Update";
				thr.Priority = ThreadPriority.Lowest;
				// Only when ShowActivate returns false is the dialog closed with DialogResult true
				// and the report thread started.
				if (!_parentVM.CommunicationManager.ShowActivate())
				{
					Hwnd.DialogResult = true;
					Hwnd.Close();
					RestartApplication();
					thr.Start();
				}
			}
			catch (Exception lex)
			{
				Cyverex.PolicyManager.Common.PM.GetLog().Trace(lex, "ActivateCommand>>");
			}
		}

		private void RestartApplication()
		{
		}

		/// <summary>
		/// Bound to the acceptance check; it is the CanExecute condition of the four action
		/// commands, while the link commands are always enabled.
		/// </summary>
		public bool ReadAndAccept { get; set; }

		/// <summary>
		/// Returns the Product value of the executing assembly's first AssemblyProductAttribute, or
		/// "" when it has none; used as the caption for LicenseValidator errors.
		/// </summary>
		public string AssemblyProduct
		{
			get
			{
				object[] attribary = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), inherit: false);
				return ((attribary.Length <= 0) ? "" : ((AssemblyProductAttribute)attribary[0]).Product);
			}
		}

		/// <summary>
		/// Returns the text between the first opening tag and the first closing tag, matched
		/// ignoring case. For "&lt;Key&gt;abc&lt;/Key&gt;": start 0, finish 8, Substring(5, 3)
		/// gives "abc". If either tag is absent, it returns "".
		/// </summary>
		private string ExtractTag(string txt, string tag)
		{
			string result = string.Empty;
			// The closing tag is made by replacing "<" with "</", so tag must be passed with its
			// angle brackets.
			int start = txt.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
			int finish = txt.IndexOf(tag.Replace("<", "</"), StringComparison.OrdinalIgnoreCase);
			if (start != -1 && finish != -1)
				result = txt.Substring(start + tag.Length, finish - start - tag.Length);

			return result;
		}

		/// <summary>
		/// Backing field for IsBusy; the setter raises Notify after each assignment, including from
		/// background tasks.
		/// </summary>
		private bool _isbusy = false;
		public bool IsBusy
		{
			get { return _isbusy; }
			set { _isbusy = value; Notify(""); }
		}

		/// <summary>
		/// Shows the code-entry dialog, applies a non-blank code on the server in the background,
		/// and closes the activation dialog on success.
		/// </summary>
		public ICommand EnterCodeCommand => new RCommand(() =>
			{
				var dlgActivation = new ActivationEnter();
				dlgActivation.Owner = Hwnd;
				var activationVM = new ActivationEnterViewModel
				{
					Hwnd = dlgActivation
				};
				dlgActivation.DataContext = activationVM;
				if (dlgActivation.ShowDialog() == true && !string.IsNullOrWhiteSpace(activationVM.Code))
				{
					bool success = false;
					Task.Factory.StartNew(() =>
					{
						IsBusy = true;
						// success is only read in the continuation, after ApplyCode has returned.
						success = _parentVM.CommunicationManager.ApplyCode(activationVM.Code);
					}).ContinueWith(x =>
					{
						IsBusy = false;
						if (!success)
							FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, Properties.Resources.Activaction_BadCode);
						else
						{
							// A rejected code keeps the dialog open with an error; an accepted one
							// closes it with DialogResult true.
							Hwnd.DialogResult = true;
							Hwnd.Close();
							RestartApplication();
						}
					}, TaskScheduler.FromCurrentSynchronizationContext());
				}
			}, () => ReadAndAccept);

		/// <summary>
		/// Builds a host name qualified by the machine's IP domain, e.g. host "srv01" and domain
		/// "corp.local" give "srv01.corp.local". Errors are logged, and an empty string is
		/// returned.
		/// </summary>
		public static string GetFQDN()
		{
			try
			{
				var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
				var hostName = Dns.GetHostName();

				// EndsWith is culture-sensitive and case-sensitive, so a host name that already
				// carries the domain in the same case is not extended again.
				if (!hostName.EndsWith(domainName))
				{
					hostName += "." + domainName;
				}
				return hostName;
			}
			catch (Exception err)
			{
				Cyverex.PolicyManager.Common.PM.GetLog().Trace(err, "GetFQDN>>");
			}
			return string.Empty;
		}

		/// <summary>
		/// Counts Active Directory users through PowerShell and returns "[AD=n]", e.g. "[AD=120]".
		/// It returns an empty string when the module, the query or the variable fails.
		/// </summary>
		public static string GetMeta()
		{
			try
			{
				PowerShell powerShellInstance = PowerShell.Create();

				// The LDAP filter keeps person/user objects and uses a bitwise matching rule on
				// userAccountControl to exclude those with that flag bit set. The [Int32] cast
				// stores the count in a session variable.
				powerShellInstance.AddScript("Import-Module ActiveDirectory;$ADUsersCount=[Int32](Get-ADUser -LDAPFilter '(&(objectCategory=person)(objectClass=user)(!userAccountControl:1.2.840.113556.1.4.803:=2))').Count");
				powerShellInstance.Invoke();
				powerShellInstance.Commands.Clear();
				// The count is read back from the runspace variable, not from Invoke's output. A
				// non-int value yields the empty result.
				var vr = powerShellInstance.Runspace.SessionStateProxy.GetVariable("ADUsersCount");
				if (vr != null && vr is int iADCount)
					return string.Format("[AD={0}]", iADCount);
			}
			catch (Exception err)
			{
				Cyverex.PolicyManager.Common.PM.GetLog().Trace(err, "GetMeta>>");
			}
			return string.Empty;
		}

		/// <summary>
		/// Maps known extension ids to one-letter codes to keep the 255-character signature short;
		/// any other id is passed through unchanged.
		/// </summary>
		private string EncodeExt(string ext)
		{
			switch (ext)
			{
				case "Office365Ext":
					return "O";
				case "PM.Ext.AD":
					return "A";
				case "PM.Ext.MSHybrid":
					return "H";
				case "PM.Ext.LyncOnPerm":
					return "L";
				case "PM.Ext.ExchangeOnPrem":
					return "E";
				case "PM.Ext.Utils":
					return "U";
				case "PM.Ext.Windows":
					return "W";
				default: return ext;
			}
		}

		/// <summary>
		/// Builds indented JSON as an array of two objects: a "Server" object with name, IP token
		/// and product version, and an "Installation" object with dates, token, system id and
		/// customer id.
		/// </summary>
		private string GetMData(SystemEnvironment sysEnv, string customerID)
		{
			DateTime? dtFinstall = null;
			try
			{
				// The creation time of the folder holding the executing assembly serves as the
				// install date; any error leaves it null.
				FileInfo finfo = new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).Trim('\\'));
				if (finfo != null)
					dtFinstall = finfo.CreationTimeUtc;
			}
			catch (Exception)
			{
			}
			// ProductVersion comes from the file version resource of the running assembly.
			string prodVer = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

			var data = new List<GraphObject>();
			var go = new GraphObject();
			go.Set("Name", sysEnv.HostName);
			// The literal "{requestip}" is sent as the IP value.
			go.Set("IP", "{requestip}");
			go.Set("ProductVersion", prodVer.ToString());
			var gData = new GraphObject();
			gData.Set("Server", go);
			data.Add(gData);

			var go1 = new GraphObject();
			// Timestamps use a fixed UTC ISO 8601 pattern with milliseconds and "Z". Created falls
			// back to the current UTC time when the folder date is unavailable.
			go1.Set("Created", dtFinstall.HasValue ? dtFinstall.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") : DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"));
			go1.Set("Changed", DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"));
			go1.Set("Id", sysEnv.GetToken());
			go1.Set("SystemId", sysEnv.SystemId);
			go1.Set("CustomerID", customerID);
			var goo = new GraphObject();
			goo.Set("Installation", go1);
			data.Add(goo);

			// Null entries are filtered out, and NullValueHandling.Ignore omits null-valued
			// properties from the output.
			return JsonConvert.SerializeObject(data.Where(item => item != null).ToArray(), Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
			{
				NullValueHandling = NullValueHandling.Ignore
			});
		}

		/// <summary>
		/// Opens the license knowledge-base page with the shell; start errors are shown in an error
		/// box.
		/// </summary>
		public ICommand GoLicenseInfo => new RCommand(() =>
			 {
				 try
				 {
					 Process.Start("https://www.vendor.example/kb/kb20181012-5/");
				 }
				 catch (Exception exp)
				 {
					 FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, exp.Message);
				 }
			 }, () => true);

		/// <summary>
		/// Opens the privacy policy page with the shell; start errors are shown in an error box.
		/// </summary>
		public ICommand GoPrivacyPolicy => new RCommand(() =>
			 {
				 try
				 {
					 Process.Start("https://www.vendor.example/privacy-policy/");
				 }
				 catch (Exception exp)
				 {
					 FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, exp.Message);
				 }
			 }, () => true);
	}
}
