/*
 * Exposes the policy manager's settings (SMTP mail and the rule-execution account) as a tree item
 * whose properties a settings view can bind to. It keeps two copies of the settings: a baseline
 * from the last load or save, and a working copy that the property setters edit. Save and Cancel
 * are enabled only while the two differ. Saving encrypts any changed password before sending the
 * settings through the communication manager, then reloads and rebaselines. Cancelling reloads
 * from the server and notifies every field so the view shows the restored values.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.PolicyManagerReference;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI {
  public class SettingsItem : LeftTreeItem {
    /// <summary>
    /// The baseline is a clone, not the same object, because edits go into _settings; if both
    /// fields pointed to one object, SettingsEqual would always report no change.
    /// </summary>
    public SettingsItem(CommunicationMgr communicationManager) {
      CommunicationManager = communicationManager;
      ItemName = "Settings";
      _settings = communicationManager.GetSettings();
      _initialSettings = ObjectCopier.Clone(_settings);
    }

    public CommunicationMgr CommunicationManager {
      get;
      set;
    }

    public override string GetIconName() {
      return "Settings";
    }

    /// <summary>
    /// Raises change notifications for the command properties after each edit, so bindings fetch
    /// the command again and re-check whether it can run.
    /// </summary>
    private void Update(){
      Notify("SaveCommand");
      Notify("CancelCommand");
      Notify("TestAccountCommand");
    }

    /// <summary>
    /// Used after Cancel replaces _settings wholesale, so every bound field re-reads its value from
    /// the new working copy.
    /// </summary>
    private void UpdateField() {
      Notify("SmtpServerName");
      Notify("SmtpPort");
      Notify("SmtpAccountName");
      Notify("SmtpPassword");
      Notify("SmtpFrom");
      Notify("SmtpEnableSSL");
      Notify("AccountToExecuteRules");
      Notify("AccountPassword");
    }

    /// <summary>
    /// _initialSettings is the snapshot from the last load or save, and _settings is the working
    /// copy the properties read and write.
    /// </summary>
    PolicyManagerSettings _initialSettings;
    PolicyManagerSettings _settings;

    /// <summary>
    /// Each setter writes straight into the working copy without validation, then calls Update so
    /// the Save and Cancel state follows the edit.
    /// </summary>
    public String SmtpServerName {
      get { return _settings.SmtpServerName; }
      set {
        _settings.SmtpServerName = value;
        Update();
      }
    }

    public Int32 SmtpPort {
      get { return _settings.SmtpPort; }
      set {
        _settings.SmtpPort = value;
        Update();
      }
    }

    public String SmtpAccountName {
      get { return _settings.SmtpAccountName; }
      set {
        _settings.SmtpAccountName = value;
        Update();
      }
    }

    public String SmtpPassword {
      get { return _settings.SmtpPassword; }
      set {
        _settings.SmtpPassword = value;
        Update();
      }
    }

    public String SmtpFrom {
      get { return _settings.SmtpFrom; }
      set {
        _settings.SmtpFrom = value;
        Update();
      }
    }

    public Boolean SmtpEnableSSL {
      get { return _settings.SmtpEnableSSL; }
      set {
        _settings.SmtpEnableSSL = value;
        Update();
      }
    }

    public String AccountToExecuteRules {
      get { return _settings.AccountToExecuteRules; }
      set {
        _settings.AccountToExecuteRules = value;
        Update();
      }
    }

    public String AccountPassword {
      get { return _settings.AccountPassword; }
      set {
        _settings.AccountPassword = value;
        Update();
      }
    }

    /// <summary>
    /// Uses the current working settings, including unsaved edits, and sends to the From address; a
    /// message box appears only when SendMail reports success.
    /// </summary>
    public void SendTestMailCommand() {
      MailInfo mailInfo = new MailInfo() {
        To = _settings.SmtpFrom,
        Subject = Resources.MailSubject,
        Message = Resources.MailMessage,
      };
      if(Mailer.SendMail(_settings, mailInfo))
        MessageBox.Show(Resources.MailSuccess, Resources.MessageBoxCaption, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void TestAccount() {
      String.IsNullOrWhiteSpace(_settings.AccountToExecuteRules);
    }

    /// <summary>
    /// Save shares Cancel's rule: it is enabled only when something has changed.
    /// </summary>
    public Boolean CanShowSaveCommand() {
      return CanShowCancelCommand();
    }

    public ICommand SaveCommand {
      get {
        return new RCommand(delegate() {
          String accountPassword = _settings.AccountPassword;
          String smtpPassword = _settings.SmtpPassword;
          // A password is encrypted only if it differs from the baseline, because an unchanged
          // value is the stored one and would otherwise be encrypted a second time.
          if(String.Compare(_settings.AccountPassword, _initialSettings.AccountPassword, StringComparison.Ordinal) != 0)
            _settings.AccountPassword = RijndaelImpl.Encrypt(_settings.AccountPassword, "<PASS_PHRASE>", "<SALT>", "SHA1", 2, "<INIT_VECTOR_16B>", 256);
          if(String.Compare(_settings.SmtpPassword, _initialSettings.SmtpPassword, StringComparison.Ordinal) != 0)
            _settings.SmtpPassword = RijndaelImpl.Encrypt(_settings.SmtpPassword, "<PASS_PHRASE>", "<SALT>", "SHA1", 2, "<INIT_VECTOR_16B>", 256);
          // On success, reloading from the server makes the saved values the new baseline, so both
          // commands become disabled.
          if(CommunicationManager.SaveSettings(_settings)) {
            _settings = CommunicationManager.GetSettings();
            _initialSettings = ObjectCopier.Clone(_settings);
            MessageBox.Show(Resources.OperationCompleteSuccessfully, Resources.MessageBoxCaption, MessageBoxButton.OK, MessageBoxImage.Information);
          }
          else {
            // On failure, the working copy gets back the values captured before encryption, so the
            // fields keep what the user typed.
            _settings.AccountPassword = accountPassword;
            _settings.SmtpPassword = smtpPassword;
          }
        },
        delegate() {
          return CanShowSaveCommand();
        });
      }
    }

    /// <summary>
    /// Compares the eight settings one by one. String != in C# compares values, so equal text in
    /// different instances still counts as equal; for example, SmtpPort 25 against 587 returns
    /// false.
    /// </summary>
    private Boolean SettingsEqual(PolicyManagerSettings settings1, PolicyManagerSettings settings2) {
      if(settings1.SmtpServerName != settings2.SmtpServerName
        || settings1.SmtpPort != settings2.SmtpPort
        || settings1.SmtpEnableSSL != settings2.SmtpEnableSSL
        || settings1.SmtpAccountName != settings2.SmtpAccountName
        || settings1.SmtpPassword != settings2.SmtpPassword
        || settings1.SmtpFrom != settings2.SmtpFrom
        || settings1.AccountToExecuteRules != settings2.AccountToExecuteRules
        || settings1.AccountPassword != settings2.AccountPassword
        )
        return false;

      return true;
    }

    public Boolean CanShowCancelCommand() {
      return !SettingsEqual(_initialSettings, _settings);
    }

    public ICommand CancelCommand {
      get {
        return new RCommand(delegate() {
          PolicyManagerSettings settings = CommunicationManager.GetSettings();
          // If the reload returns null, both copies stay as they are and the edits remain.
          if(settings != null) {
            _initialSettings = settings;
            _settings = ObjectCopier.Clone(settings);
            UpdateField();
          }
        },
        delegate() {
          return CanShowCancelCommand();
        });
      }
    }
  }
}
