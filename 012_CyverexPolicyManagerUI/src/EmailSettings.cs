/*
 * Settings page view model for choosing between SMTP and Exo outgoing mail and editing either
 * one's fields. The constructor loads settings through the communication manager and clones them
 * into a baseline. Every property setter writes into the working copy and re-raises the Save and
 * Cancel commands. Those commands are enabled only while the working copy differs from the
 * baseline in its mail fields. Save writes the working copy back, encrypting a changed password
 * first, and then reloads and rebases. Cancel reloads from the manager and refreshes every bound
 * field.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.CommonDialogs;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

// ReSharper disable ExplicitCallerInfoArgument

namespace Cyverex.PolicyManagerUI
{
	public class EmailSettings : LeftTreeItem
	{
		public bool IsSilentMode { get; set; }
		public CommunicationMgr CommunicationManager { get; set; }

		private PolicyManagerSettings _initialSettings;
		private PolicyManagerSettings _settings;
		/// <summary>
		/// Pairs each mail transport type with its display text, for the type selector.
		/// </summary>
		private readonly IEnumerable<Tuple<EmailSettingsTypeEnum, string>> _emailSettingsTypes;
		/// <summary>
		/// Lists the display names and tokens that are shown only in design mode.
		/// </summary>
		private MTObservableCollection<SettingVariable> _settingsVariables;

		public EmailSettings(ConfigWindowViewModel parentVM)
		{
			ParentVM = parentVM;
			CommunicationManager = ParentVM.CommunicationManager;
			ItemName = Resources.ItemName_EmailSettingsSMTP;
			_settings = CommunicationManager.GetSettings();

			// The default is applied before the baseline is cloned, so it does not count as an
			// unsaved change that would enable Save and Cancel.
			if (string.IsNullOrWhiteSpace(_settings.SmtpLimit))
				_settings.SmtpLimit = "Unlimited";

			_initialSettings = ObjectCopier.Clone(_settings);

			_emailSettingsTypes = new List<Tuple<EmailSettingsTypeEnum, string>>()
			                      {
				                      new Tuple<EmailSettingsTypeEnum, string>(EmailSettingsTypeEnum.Smtp, Resources.MailSettingsSmtpType),
				                      new Tuple<EmailSettingsTypeEnum, string>(EmailSettingsTypeEnum.Exo, Resources.MailSettingsExoType),
			                      };

			InitGeneralVariablesNames();
		}

		public override string GetLocationPath()
		{
			var sb = new StringBuilder();
			sb.Append("Home > Configuration > Settings > ");
			sb.Append(ItemName);
			return sb.ToString();
		}

		public Visibility LinksSectionVisibility => Visibility.Collapsed;

		/// <summary>
		/// Tokens are shown only when the parent view model exists and is in design mode.
		/// </summary>
		public Visibility IsTokensVisiblilty => ParentVM != null && ParentVM.DesignMode ? Visibility.Visible : Visibility.Collapsed;

		public string Title => Resources.ItemName_EmailSettingsSMTP;
		public override string GetHelpUrl()
		{
			return "https://support.example/hc/en-us/articles/360015562592";
		}

		/// <summary>
		/// Builds the token list from a fixed map of display name to token. Each pair becomes one
		/// SettingVariable, with any single trailing colon removed from the name, so a name such as
		/// "Credential:" is listed as "Credential".
		/// </summary>
		private void InitGeneralVariablesNames()
		{
			_settingsVariables = new MTObservableCollection<SettingVariable>();

			var tokensToAddToMail = new Dictionary<string, string>
			{
				{"SMTP Server"				, "$SMTP_Server" },
				{"SMTP Port"				, "$SMTP_Port" },
				{"Encrypted connection (SSL)", "$SMTP_UseSSL" },
				{Resources.SMTPCredential	, "$SMTP_Credential" },
				{"Notification & Alert Email Address", "$SMTP_Notify" },
				{"From"						, "$SMTP_From" },
				{"Limit"					, "$SMTP_Limit" },
			};

			foreach (var token in tokensToAddToMail)
			{
				string key = token.Key;
				if (key.EndsWith(":"))
					key = key.Remove(key.Length - 1);
				_settingsVariables.Add(new SettingVariable { Name = key, Variable = token.Value });
			}
		}

		public override string GetIconName()
		{
			return "EmailGear16hp";
		}

		public override string GetBigIconName()
		{
			return "EmailGear64hp";
		}

		/// <summary>
		/// The commands are expression-bodied properties that build a new RCommand on each read.
		/// Raising change for them makes the view fetch fresh commands, whose can-execute checks
		/// then see the edited working copy.
		/// </summary>
		private void Update()
		{
			Notify(nameof(SaveCommand));
			Notify(nameof(CancelCommand));
		}

		/// <summary>
		/// Refreshes only the SMTP fields. The Exo fields and the type are notified separately by
		/// callers that need them.
		/// </summary>
		private void UpdateField()
		{
			Notify(nameof(SmtpServerName));
			Notify(nameof(SmtpPort));
			Notify(nameof(SmtpAccountName));
			Notify(nameof(SmtpPassword));
			Notify(nameof(SmtpFrom));
			Notify(nameof(SmtpEnableSSL));
			Notify(nameof(SmtpNotify));
			Notify(nameof(SmtpLimit));
		}

		public EmailSettingsTypeEnum EmailSettingsType
		{
			get => _settings.EmailSettingsType;
			// Switching type also flips which panel is visible. The comparison also treats a type
			// change on its own as unsaved, so Save and Cancel are enabled.
			set
			{
				_settings.EmailSettingsType = value;
				Update();
				Notify(nameof(SmtpSettingsVisibility));
				Notify(nameof(ExoSettingsVisibility));
			}
		}

		public IEnumerable<Tuple<EmailSettingsTypeEnum, string>> EmailSettingsTypes => _emailSettingsTypes;
		public Visibility SmtpSettingsVisibility => EmailSettingsType == EmailSettingsTypeEnum.Smtp ? Visibility.Visible : Visibility.Collapsed;
		public Visibility ExoSettingsVisibility => EmailSettingsType == EmailSettingsTypeEnum.Exo ? Visibility.Visible : Visibility.Collapsed;

		public MTObservableCollection<SettingVariable> SettingsVariables => _settingsVariables;
		public string SmtpServerName
		{
			get => _settings.SmtpServerName;
			set { _settings.SmtpServerName = value; Update(); }
		}

		public int SmtpPort
		{
			get => _settings.SmtpPort;
			set { _settings.SmtpPort = value; Update(); }
		}

		public string SmtpAccountName
		{
			get => _settings.SmtpAccountName;
			set { _settings.SmtpAccountName = value; Update(); }
		}

		public string SmtpPassword
		{
			get => _settings.SmtpPassword;
			set { _settings.SmtpPassword = value; Update(); }
		}

		public string SmtpFrom
		{
			get => _settings.SmtpFrom;
			set { _settings.SmtpFrom = value; Update(); }
		}

		public string SmtpLimit
		{
			get => _settings.SmtpLimit;
			set { _settings.SmtpLimit = value; Update(); }
		}

		public bool SmtpEnableSSL
		{
			get => _settings.SmtpEnableSSL;
			set { _settings.SmtpEnableSSL = value; Update(); }
		}

		public string SmtpNotify
		{
			get => _settings.SmtpNotify;
			set { _settings.SmtpNotify = value; Update(); }
		}

		public string ExoMailSettingsMailbox
		{
			get => _settings.ExoSenderMailbox;
			set { _settings.ExoSenderMailbox = value; Update(); }
		}

		public string ExoDefaultMailbox
		{
			get => _settings.ExoDefaultMailbox;
			set { _settings.ExoDefaultMailbox = value; Update(); }
		}

		#region Mail Picker + Folder Browser

		/// <summary>
		/// Opens a multi-select directory picker limited to contacts in the global catalog, and
		/// merges the chosen mail addresses into the current list. On cancel, or if an exception is
		/// shown to the user, the input comes back unchanged.
		/// </summary>
		private string EmailPicker(string currentStr)
		{
			try
			{
				var doDialog = new DirectoryObjectDialog { MultiSelect = true, TargetComputer = null };
				doDialog.AddScope(DirectoryScope.GlobalCatalog, true, false, false, false, false, false, DirectoryObjectDialog.SelGroupType.Contact);

				if (doDialog.ShowDialog(new Wpf32Window(ParentVM?.Hwnd)) == DialogResult.OK)
				{
					var curr = currentStr ?? string.Empty;
					curr = curr.Trim();
					var containsParams = false;
					var curSplit = new List<string>();
					// Text starting with one of these characters is taken as an expression rather
					// than a list. It is not split, so the picked addresses replace it entirely.
					if (curr.StartsWith("{") || curr.StartsWith("(") || curr.StartsWith("@") || curr.StartsWith("$"))
						containsParams = true;

					if (!containsParams)
					{
						// Semicolons and commas are both accepted as separators. For example,
						// "a@x; b@x" splits into a@x and b@x, and blank entries are dropped.
						curr = curr.Replace(";", ",");
						curSplit = curr.Split(',').Select(o => o.Trim(new[] { ' ', '\n', '\r' })).Where(o => !string.IsNullOrWhiteSpace(o)).ToList();
					}

					// Only entries with a directory path and a non-blank mail are added.
					// Duplicates are skipped case-insensitively, so picking B@x and c@x for the
					// example above gives "a@x,b@x,c@x".
					foreach (var d in doDialog.Selections)
						if (d != null && d.ADSPath != null && !string.IsNullOrWhiteSpace(d.Mail))
							if (!curSplit.Contains(d.Mail, StringComparer.OrdinalIgnoreCase))
								curSplit.Add(d.Mail);

					currentStr = string.Join(",", curSplit);
				}
			}
			catch (Exception ex)
			{
				FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, 
					MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
			}
			return currentStr;
		}

		public ICommand ShowPickerNotifyCommand => new RCommand(() =>
		{
			SmtpNotify = EmailPicker(SmtpNotify);
			// An empty property name asks bindings to refresh every property, not just the notify
			// address.
			Notify(string.Empty);
		}, () => true);

		/// <summary>
		/// Returns the chosen folder, or the input folder if the dialog is cancelled or fails.
		/// </summary>
		private string SelectFolder(string folder)
		{
			var rv = folder;
			try
			{
				var dlgFolder = new FolderBrowserDialog { SelectedPath = (folder ?? "") };

				if (dlgFolder.ShowDialog(new Wpf32Window(ParentVM.Hwnd)) == DialogResult.OK)
					rv = dlgFolder.SelectedPath;
			}
			catch (Exception ex)
			{
				PM.GetLog().Trace(ex, "[FolderBrowser failed]");
				FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
					Resources.MessageBoxCaption, ex.Message);
			}
			return rv;
		}

		#endregion Mail Picker + Folder Browser

		public ICommand OpenSmtpurl => new RCommand(() =>
		                                            {
			                                            try
			                                            {
				                                            System.Diagnostics.Process.Start(Resources.SMPTTipUrl);
			                                            }
			                                            catch (Exception exc)
			                                            {
				                                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
				                                                                         Resources.MessageBoxCaption, exc.Message);
			                                            }
		                                            }, () => true);

		/// <summary>
		/// Saves silently first, so that the test dialog it opens next runs against the stored
		/// settings.
		/// </summary>
		public ICommand SendTestMail => new RCommand(() =>
		                                             {
			                                             // IsSilentMode suppresses the success message box
			                                             // that Save would otherwise show.
			                                             IsSilentMode = true;
			                                             SaveCommand.Execute(null);
			                                             IsSilentMode = false;

			                                             var vm = new Dialogs.O365Credentials.SendTestMailViewModel() { ParentVM = ParentVM };
			                                             var wnd = new Dialogs.O365Credentials.SendTestMailSplash();
			                                             wnd.DataContext = vm;
			                                             vm.Hwnd = wnd;
			                                             wnd.ShowDialog();
		                                             }, () => !IsBusy);

		public void SendTestMailCommand()
		{
			IsSilentMode = true;
			SaveCommand.Execute(null);
			IsSilentMode = false;
			var vm = new Dialogs.O365Credentials.SendTestMailViewModel() { ParentVM = ParentVM };
			var wnd = new Dialogs.O365Credentials.SendTestMailSplash();
			wnd.DataContext = vm;
			vm.Hwnd = wnd;
			wnd.ShowDialog();
		}

		/// <summary>
		/// Save and Cancel share one enable rule: the mail fields differ from the baseline.
		/// </summary>
		public bool CanShowSaveCommand()
		{
			return CanShowCancelCommand();
		}

		public ICommand SaveCommand => new RCommand(() =>
		                                            {
			                                            // Re-reads the stored settings and copies the
			                                            // non-mail fields from them into the working copy.
			                                            // The save then carries their current stored values
			                                            // instead of those loaded when this page was built.
			                                            var settingsRead = CommunicationManager.GetSettings();
			                                            _settings.ContainerForExportFiles = settingsRead.ContainerForExportFiles;
			                                            _settings.ContainerForReportFiles = settingsRead.ContainerForReportFiles;
			                                            _settings.DefaultOutputStyle = settingsRead.DefaultOutputStyle;
			                                            _settings.DefaultOutputType = settingsRead.DefaultOutputType;
			                                            _settings.AccountToExecuteRules = settingsRead.AccountToExecuteRules;
			                                            _settings.MaxLimitedSession = settingsRead.MaxLimitedSession;
			                                            _settings.MaxParallelSession = settingsRead.MaxParallelSession;
			                                            _settings.MaxRuleRunTime = settingsRead.MaxRuleRunTime;

			                                            // The password is encrypted only when it differs
			                                            // from the baseline. An unchanged value is sent
			                                            // exactly as it was loaded.
			                                            var plainPassword = _settings.SmtpPassword;
			                                            if (string.Compare(_settings.SmtpPassword, _initialSettings.SmtpPassword, StringComparison.Ordinal) != 0)
				                                            _settings.SmtpPassword = DiffieHellman.EcDiffieHellman(_settings.SmtpPassword);
			                                            // On success the working copy and baseline are
			                                            // reloaded from storage, so they match and Save and
			                                            // Cancel are disabled again.
			                                            if (CommunicationManager.SaveSettings(_settings))
			                                            {
				                                            _settings = CommunicationManager.GetSettings();
				                                            _initialSettings = ObjectCopier.Clone(_settings);
				                                            if (!IsSilentMode)
					                                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, Resources.OperationCompleteSuccessfully);
			                                            }
			                                            else
				                                            _settings.SmtpPassword = plainPassword;
		                                            }, CanShowSaveCommand);

		/// <summary>
		/// Returns false as soon as a field that matters differs. Which fields are compared depends
		/// on settings2's type: all SMTP fields for Smtp, or the two mailboxes for Exo, plus the
		/// type itself in every case. For example, with type Smtp, a change only to
		/// ExoSenderMailbox compares as equal.
		/// </summary>
		private bool SettingsEqual(PolicyManagerSettings settings1, PolicyManagerSettings settings2)
		{
			if ((settings2.EmailSettingsType == EmailSettingsTypeEnum.Smtp && (settings1.SmtpServerName != settings2.SmtpServerName ||
			                                                                   settings1.SmtpPort != settings2.SmtpPort ||
			                                                                   settings1.SmtpEnableSSL != settings2.SmtpEnableSSL ||
			                                                                   settings1.SmtpAccountName != settings2.SmtpAccountName ||
			                                                                   settings1.SmtpPassword != settings2.SmtpPassword ||
			                                                                   settings1.SmtpFrom != settings2.SmtpFrom ||
			                                                                   settings1.SmtpLimit != settings2.SmtpLimit ||
			                                                                   settings1.SmtpNotify != settings2.SmtpNotify)) ||
                (settings2.EmailSettingsType == EmailSettingsTypeEnum.Exo && (settings1.ExoSenderMailbox != settings2.ExoSenderMailbox ||
			                                                                        settings1.ExoDefaultMailbox != settings2.ExoDefaultMailbox)) ||
                (settings1.EmailSettingsType != settings2.EmailSettingsType))
			{
				return false;
			}
			return true;
		}

		public bool CanShowCancelCommand()
		{
			return !SettingsEqual(_initialSettings, _settings);
		}

		/// <summary>
		/// Does nothing if the manager returns null. Otherwise the stored settings become the
		/// baseline and a clone becomes the working copy.
		/// </summary>
		public ICommand CancelCommand => new RCommand(() =>
		                                              {
			                                              var settings = CommunicationManager.GetSettings();
			                                              if (settings != null)
			                                              {
				                                              _initialSettings = settings;
				                                              _settings = ObjectCopier.Clone(settings);
				                                              UpdateField();
				                                              // Type, visibilities and Exo fields are raised here
				                                              // because UpdateField covers only the SMTP
				                                              // properties.
				                                              Notify(nameof(EmailSettingsType));
				                                              Notify(nameof(SmtpSettingsVisibility));
				                                              Notify(nameof(ExoSettingsVisibility));
				                                              Notify(nameof(ExoMailSettingsMailbox));
				                                              Notify(nameof(ExoDefaultMailbox));
			                                              }
		                                              }, CanShowCancelCommand);
	}
}
