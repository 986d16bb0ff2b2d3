/*
 * View model for a dialog that adds a new scheduled delayed operation or edits an existing one.
 * The constructor builds one row per non-excluded managed domain from a parameter read through the
 * root node's communication manager. In edit mode it then copies the saved item's settings into
 * its properties. Choosing an Operation calls Update, which raises change notifications for the
 * visibility properties, so only the matching section of the dialog shows. GetOperationDetails
 * packs the current operation's properties into a new ScheduledOperationDetails. AUSpecifyCommand
 * loads extension data on a background task and then shows an object picker for an administrative
 * unit.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Suspend;
using System.Windows.Data;
using Cyverex.CommonUI.OpenAD;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
  public class ScheduledOperationVM : VMBase
  {
    /// <summary>
    /// A null onEditItem means add mode. Defaults are set before InitEditMode runs so that the
    /// saved item's values can overwrite them. _rootCtrl and Items are assigned first because
    /// AllowedOperationsList reads _rootCtrl, and the Operation setter calls Update, which reads
    /// Children over Items.
    /// </summary>
    public ScheduledOperationVM(ScheduleDelayedOperationsControlVM rootCtrl, ScheduleDelayedOperationsJson onEditItem = null)
    {
      _rootCtrl = rootCtrl;
      Items = new List<MoveObjectsPerDomainsNode>();
      _editMode = onEditItem != null;
      _onEditItem = onEditItem;
      DeleteRelatedMicrosoft365Account = DeleteRelatedMS365AccountEnum.None;
      RemoveOnPremRemoteMailbox = RemoveOnPremRemoteMailboxEnum.Default;
      if (!_editMode)
      {
        // In add mode the first allowed operation is preselected. If AllowedOperationsList is
        // empty, indexing element 0 throws.
        Operation = AllowedOperationsList.ToArray()[0].Value;
      }

      var localDomainsXml = string.Empty;
      // Any failure while reading the parameter is swallowed and handled the same as an empty
      // value.
      try
      {
        localDomainsXml = RootNode.GetRootNode().CommunicationManager.GetParameterContent("AD_ManagedDomains_EXT");
      }
      catch (Exception)
      {
      }
      // With no domain data there are no domain rows. Edit values are still loaded, but the final
      // Update is skipped.
      if (string.IsNullOrWhiteSpace(localDomainsXml))
      {
        InitEditMode();
        return;
      }

      // Carriage returns, line feeds and spaces are trimmed from both ends before the XML is
      // parsed.
      var localRoot = ManagedDomainsRootNode.FromXml(localDomainsXml.Trim(new[] { '\r', '\n', ' ' }));
      if (localRoot != null && localRoot.Domains != null && localRoot.Domains.Count > 0)
      {
        foreach (var domain in localRoot.Domains)
        {
          // Excluded domains get no row, so GetOperationDetails never writes an entry for them
          // while other rows exist.
          if (domain.Exclude) continue;
          // Each row starts with an empty ObjectStoreDataJson. In edit mode InitEditMode may
          // replace it.
          Items.Add(new MoveObjectsPerDomainsNode(this, domain.Domain, new ObjectStoreDataJson()));
        }
      }

      InitEditMode();
      // Runs after the rows are added so that the Children view refreshes and shows them.
      Update();
    }

    /// <summary>
    /// Does nothing in add mode. It must run after Items is filled, because the MoveADObject case
    /// copies saved targets onto existing rows by DomainDn. Saved entries whose domain has no row
    /// are not shown.
    /// </summary>
    private void InitEditMode()
    {
      if (!_editMode)
        return;

      Operation = _onEditItem.Operation;
      switch (Operation)
      {
        case ScheduleDelayedOperationsEnum.MoveADObject:
          foreach (var item in Items)
          {
            // Rows with no matching key in the saved map keep their empty data.
            if (_onEditItem.OperationDetails.MoveADObjectScheduledOperation.ObjectsMap.ContainsKey(item.DomainDn))
            {
              item.SetData(item.DomainDn, _onEditItem.OperationDetails.MoveADObjectScheduledOperation.ObjectsMap[item.DomainDn]);
            }
          }
          return;
        case ScheduleDelayedOperationsEnum.DeleteADObject:
          DeleteRelatedMicrosoft365Account = _onEditItem.OperationDetails.DeleteADObjectScheduledOperation.DeleteRelated365Object;
          return;
        case ScheduleDelayedOperationsEnum.DeleteAzureObject:
          DeleteAzureObjectFromRecycleBin = _onEditItem.OperationDetails.DeleteAzureObjectScheduledOperation.DeleteFromRecycleBin;
          return;
        case ScheduleDelayedOperationsEnum.PutOnLitigationHold:
          LitigationHoldDurationDays = _onEditItem.OperationDetails.PutOnLitigationHoldScheduledOperation.LitigationHoldDurationDays;
          return;
        case ScheduleDelayedOperationsEnum.CustomScript:
          SuspendScript = _onEditItem.OperationDetails.CustomScriptScheduledOperation.SuspendScript;
          UndoSuspendScript = _onEditItem.OperationDetails.CustomScriptScheduledOperation.UndoSuspendScript;
          return;
        case ScheduleDelayedOperationsEnum.MoveAzureObject:
          AzureAUExpression = _onEditItem.OperationDetails.MoveAzureObjectScheduledOperation.Expression;
          AzureAUObject = _onEditItem.OperationDetails.MoveAzureObjectScheduledOperation.Object;
          return;
        case ScheduleDelayedOperationsEnum.RemoveLicense:
          ReplaceSkuIds = _onEditItem.OperationDetails.RemoveLicenseScheduledOperation.ReplaceSkuIds;
          RemoveOnPremRemoteMailbox = _onEditItem.OperationDetails.RemoveLicenseScheduledOperation.RemoveOnPremRemoteMailbox;
          return;
        // These operations carry no extra settings to copy.
        case ScheduleDelayedOperationsEnum.NotSet:
        case ScheduleDelayedOperationsEnum.ConvertToSharedMailbox:
          return;
        default:
          // Every other enum value throws, so each new operation needs its own case here.
          throw new Exception(string.Format("Unknown Operation: {0}", Operation));
      }
    }

    public Window Hwnd { get; set; }

    /// <summary>
    /// Both titles pick the same text, depending only on whether an item is being edited.
    /// </summary>
    public string DialogTitle { get { return _editMode ? "Edit scheduled delayed operation" : "Add scheduled delayed operation"; } }
    public string LeadTitle { get { return _editMode ? "Edit scheduled delayed operation" : "Add scheduled delayed operation"; } }

    /// <summary>
    /// Text/value pairs exposed through DeleteRelatedMicrosoft365AccountOptions. Their list order
    /// is the order in which they are offered.
    /// </summary>
    private List<KeyValuePair<string, DeleteRelatedMS365AccountEnum>> _deleteRelatedMicrosoft365AccountOptions =
      new List<KeyValuePair<string, DeleteRelatedMS365AccountEnum>>()
      {
        new KeyValuePair<string, DeleteRelatedMS365AccountEnum>("No action", DeleteRelatedMS365AccountEnum.None),
        new KeyValuePair<string, DeleteRelatedMS365AccountEnum>("Delete", DeleteRelatedMS365AccountEnum.Delete),
        new KeyValuePair<string, DeleteRelatedMS365AccountEnum>(
          "Delete Permanently (Skips Microsoft 365 Recycle Bin)", DeleteRelatedMS365AccountEnum.DeletePermenantly)
      };
    /// <summary>
    /// Text/value pairs exposed through RemoveOnPremRemoteMailboxOptions. Default matches the value
    /// the constructor sets.
    /// </summary>
    private List<KeyValuePair<string, RemoveOnPremRemoteMailboxEnum>> _removeOnPremRemoteMailboxOptions =
      new List<KeyValuePair<string, RemoveOnPremRemoteMailboxEnum>>()
      {
        new KeyValuePair<string, RemoveOnPremRemoteMailboxEnum>("Default", RemoveOnPremRemoteMailboxEnum.Default),
        new KeyValuePair<string, RemoveOnPremRemoteMailboxEnum>("Yes", RemoveOnPremRemoteMailboxEnum.Yes),
        new KeyValuePair<string, RemoveOnPremRemoteMailboxEnum>("No", RemoveOnPremRemoteMailboxEnum.No)
      };

    /// <summary>
    /// Each visibility property below is Visible only for its own operation. They are recomputed
    /// only when Update raises their notifications, so a new one must also be added to Update.
    /// </summary>
    public Visibility MoveADObjectsVisibility
    {
      get { return _operation == ScheduleDelayedOperationsEnum.MoveADObject ? Visibility.Visible : Visibility.Collapsed; }
    }

    public Visibility CustomScriptOperationVisibility
    {
      get { return _operation == ScheduleDelayedOperationsEnum.CustomScript ? Visibility.Visible : Visibility.Collapsed; }
    }

    public Visibility DeleteADObjectOperationVisibility
    {
      get { return _operation == ScheduleDelayedOperationsEnum.DeleteADObject ? Visibility.Visible : Visibility.Collapsed; }
    }

    /// <summary>
    /// Needs both the DeleteADObject operation and the object type "user" from the root control's
    /// working mode.
    /// </summary>
    public Visibility DeleteADObjectOperationCheckboxVisibility
    {
      get
      {
        return _operation == ScheduleDelayedOperationsEnum.DeleteADObject &&
               _rootCtrl.WorkingMode.ObjectType == "user"
          ? Visibility.Visible
          : Visibility.Collapsed;
      }
    }

    public Visibility MoveMS365ObjectsVisibility
    {
      get { return _operation == ScheduleDelayedOperationsEnum.MoveAzureObject ? Visibility.Visible : Visibility.Collapsed; }
    }

    public Visibility DeleteAzureObjectOperationVisibility
    {
      get
      {
        return _operation == ScheduleDelayedOperationsEnum.DeleteAzureObject ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    public Visibility PutLitigationHoldVisibility
    {
      get
      {
        return _operation == ScheduleDelayedOperationsEnum.PutOnLitigationHold ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    public Visibility RemoveLicenseVisibility
    {
      get
      {
        return _operation == ScheduleDelayedOperationsEnum.RemoveLicense ? Visibility.Visible : Visibility.Collapsed;
      }
    }
   
    public Visibility ConvertSharedMailboxVisibility
    {
      get
      {
        return _operation == ScheduleDelayedOperationsEnum.ConvertToSharedMailbox ? Visibility.Visible : Visibility.Collapsed;
      }
    }
    /// <summary>
    /// The operation is locked while editing an existing item.
    /// </summary>
    public bool IsOperationEnabled { get { return !_editMode; } }

    /// <summary>
    /// The setter acts only when the value changes. It then calls Update so that the description
    /// and every visibility property are re-read.
    /// </summary>
    public ScheduleDelayedOperationsEnum Operation
    {
      get
      {
        return _operation;
      }
      set
      {
        if (_operation != value)
        {
          _operation = value;
          Notify(() => Operation);
          Update();
        }
      }
    }

    /// <summary>
    /// These auto-properties raise no change notifications. They are filled in the constructor,
    /// before any view can read them.
    /// </summary>
    public bool DeleteAzureObjectFromRecycleBin { get; set; }
    public DeleteRelatedMS365AccountEnum DeleteRelatedMicrosoft365Account { get; set; }
    public List<KeyValuePair<string, DeleteRelatedMS365AccountEnum>> DeleteRelatedMicrosoft365AccountOptions { get { return _deleteRelatedMicrosoft365AccountOptions; } }
    public string SuspendScript { get; set; }
    public string UndoSuspendScript { get; set; }

    public int LitigationHoldDurationDays { get; set; }
    public string ReplaceSkuIds { get; set; }
    public RemoveOnPremRemoteMailboxEnum RemoveOnPremRemoteMailbox { get; set; }
    public List<KeyValuePair<string, RemoveOnPremRemoteMailboxEnum>> RemoveOnPremRemoteMailboxOptions { get { return _removeOnPremRemoteMailboxOptions; } }

    public string AUEmptyText
    {
      get { return "Not selected"; }
    }

    public string AzureAUExpression { get; set; }
    public ObjectStoreDataJson AzureAUObject { get; set; }

    /// <summary>
    /// These two are complements: the expression field shows while no administrative unit object is
    /// chosen, and the chosen object shows otherwise.
    /// </summary>
    public Visibility AzureAUExpressionVisibility
    {
      get { return AzureAUObject == null ? Visibility.Visible : Visibility.Collapsed; }
    }
    public Visibility AzureAUObjectExpressionVisibility
    {
      get { return AzureAUObject == null ? Visibility.Collapsed : Visibility.Visible; }
    }
    public string AzureAUExpressionObject
    {
      get { return AzureAUObject != null ? AzureAUObject.DisplayName : string.Empty; }
    }

    /// <summary>
    /// Each read returns a new command, which can run only while an object is chosen. AzureAUObject
    /// does not notify by itself, so the command raises notifications for it and for the three
    /// properties derived from it.
    /// </summary>
    public ICommand AUClearCommand
    {
      get
      {
        return new RCommand(() =>
        {
          AzureAUObject = null;
          Notify(() => AzureAUObject);
          Notify(() => AzureAUExpressionObject);
          Notify(() => AzureAUExpressionVisibility);
          Notify(() => AzureAUObjectExpressionVisibility);
        },
                                () => AzureAUObject != null);
      }
    }

    /// <summary>
    /// Each read returns a new command that can always execute.
    /// </summary>
    public ICommand AUSpecifyCommand
    {
      get
      {
        return new RCommand(() =>
        {
          var error = string.Empty;
          try
          {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            // Loading runs on a background task. The captured locals, including the out error,
            // carry its results to the continuation.
            Task.Factory.StartNew(() =>
            {
              listExtension = RootNode.GetModulesInformation(RootNode.GetRootNode().CommunicationManager);
              // Only the extension whose Id equals "Office365Ext" (case-insensitive) is kept.
              listExtension = listExtension.Where(ext => string.Compare(ext.Id, "Office365Ext", true) == 0).ToList();
              // Extensions missing commands, picker commands or a group settings definition are
              // dropped.
              listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 ||
                                           p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
              listAllCmdLets = CmdLetCache.GetAllCmdLets(RootNode.GetRootNode().CommunicationManager, 
                false, out error);
              listExtension.Sort(ActionListModel.Compare);
            }).ContinueWith(x =>
            {
              // The continuation runs on the synchronization context captured when the command
              // executed, and it runs whether or not the loading task faulted.
              if (!string.IsNullOrWhiteSpace(error))
              {
                var errorMessage = string.Format(Resources.Error_loadCommands, error);
                // The error box is skipped when a status with MbResult OK is stored for this
                // message key. A status is stored only when the user ticks the checkbox.
                if (DoNotShowStatus.Get(Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                {
                  bool isChecked;
                  // Falls back to the application's main window when Hwnd is null.
                  var result = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? Application.Current.MainWindow,
                    MessageBoxType.Information, Resources.MessageBoxCaption, CommunicationMgr.LimitText(errorMessage), out isChecked);
                  if (isChecked)
                  {
                    DoNotShowStatus.Set(Resources.Error_loadCommands, new Status { IsChecked = isChecked, MbResult = result });
                  }
                }
              }

              var objectPickerView = new ObjectPickerView();

              var parentVM = RootNode.GetRootNode().ParentVM;
              const string extensionCmdPrefix = "Office365Ext";
              const string extensionSettingsId = "AzureObjects_administrativeUnit";
              // The picker is scoped to the Office365Ext command prefix and the administrative
              // unit settings id. It takes its design mode from the root node's parent view model.
              var ovm = new ObjectPickerViewModel(extensionCmdPrefix, listAllCmdLets, listExtension,
                objectPickerView, parentVM.DesignMode, extensionSettingsId) {ParentVM = parentVM};
              objectPickerView.Owner = Hwnd;
              ovm.Hwnd = objectPickerView;
              objectPickerView.DataContext = ovm;
              var dialogResult = objectPickerView.ShowDialog();
              // If the dialog is cancelled or closed without a true result, the current selection
              // is left unchanged.
              if (!dialogResult.GetValueOrDefault())
                return;

              if (ovm.SelectedObjectIdentity != null)
              {
                var operationName = "OfficeadministrativeUnit";
                // DisplayName falls back to Id when the picked object has no display name. For
                // example, a picked object with Id "x" and no name is shown as "x".
                AzureAUObject = new ObjectStoreDataJson
                {
                  DisplayName = ovm.SelectedObjectIdentity.DisplayName ?? ovm.SelectedObjectIdentity.Id,
                  Id = ovm.SelectedObjectIdentity.Id,
                  Type = operationName
                };
                Notify(() => AzureAUExpressionObject);
                Notify(() => AzureAUObject);
                Notify(() => AzureAUExpressionVisibility);
                Notify(() => AzureAUObjectExpressionVisibility);
              }
            }, TaskScheduler.FromCurrentSynchronizationContext());
          }
          catch (Exception ex)
          {
            // Only exceptions raised while starting the task are caught here. The continuation
            // runs later, outside this try block.
            FlatMessageBoxViewModel.Show(Hwnd , MessageBoxType.Information, Resources.MessageBoxCaption, ex.Message);
          }
        }, () => true);
      }
    }

    /// <summary>
    /// Holds one row per managed domain. Only Children exposes it.
    /// </summary>
    private List<MoveObjectsPerDomainsNode> Items { get; set; }
    /// <summary>
    /// The default collection view over Items is created once, on first read, and sorted by Domain
    /// in ascending order.
    /// </summary>
    public ICollectionView Children
    {
      get
      {
        if (children == null)
        {
          children = CollectionViewSource.GetDefaultView(Items);
          if (children.CanSort)
          {
            // Reading Children here returns the field that was just assigned, so the getter does
            // not re-enter its creation branch.
            Children.SortDescriptions.Add(new SortDescription("Domain", ListSortDirection.Ascending));
          }
        }
        return children;
      }
    }
    /// <summary>
    /// Clears every row's target to empty data but keeps the rows themselves. Refresh redraws the
    /// view, because the rows are changed in place.
    /// </summary>
    public ICommand RemoveAllCommand
    {
      get
      {
        return new RCommand(() =>
        {
          if (Items != null && Items.Count > 0)
          {
            foreach (var item in Items)
            {
              item.SetData(item.DomainDn, new ObjectStoreDataJson());
            }
            Children.Refresh();
          }
        }, () => true);
      }
    }

    /// <summary>
    /// Raises notifications for the description and all visibility properties. Passing doNotRefresh
    /// skips re-sorting and redrawing the domain rows.
    /// </summary>
    public void Update(bool doNotRefresh = false)
    {
      Notify(() => OperationDescription);

      Notify(() => DeleteADObjectOperationVisibility);
      Notify(() => DeleteADObjectOperationCheckboxVisibility);
      Notify(() => CustomScriptOperationVisibility);
      Notify(() => MoveADObjectsVisibility);
      Notify(() => MoveMS365ObjectsVisibility);
      Notify(() => AzureAUExpressionVisibility);
      Notify(() => AzureAUObjectExpressionVisibility);
      Notify(() => DeleteAzureObjectOperationVisibility);
      Notify(() => PutLitigationHoldVisibility);
      Notify(() => RemoveLicenseVisibility);
      Notify(() => ConvertSharedMailboxVisibility);

      if (Children != null && !doNotRefresh)
        Children.Refresh();
    }

    /// <summary>
    /// Returns an empty string for operations with no description entry, such as NotSet.
    /// </summary>
    public string OperationDescription
    {
      get
      {
        if ((_dicDescriptions).ContainsKey(Operation))
        {
          return _dicDescriptions[Operation];
        }
        return string.Empty;
      }
    }
    /// <summary>
    /// The resource strings are read once, when the static field is initialized.
    /// </summary>
    private static Dictionary<ScheduleDelayedOperationsEnum, string> _dicDescriptions = new Dictionary
      <ScheduleDelayedOperationsEnum, string>
    {
      {ScheduleDelayedOperationsEnum.DeleteADObject, Resources.ScheduledOperationDescription_AD_Delete},
      {ScheduleDelayedOperationsEnum.DeleteAzureObject, Resources.ScheduledOperationDescription_Azure_Delete},
      {ScheduleDelayedOperationsEnum.CustomScript, Resources.ScheduledOperationDescription_CustomScript},
      {ScheduleDelayedOperationsEnum.MoveADObject, Resources.ScheduledOperationDescription_AD_Move},
      {ScheduleDelayedOperationsEnum.MoveAzureObject, Resources.ScheduledOperationDescription_Azure_Move},
      {ScheduleDelayedOperationsEnum.RemoveLicense, Resources.ScheduledOperationDescription_Azure_RemoveLicense},
      {ScheduleDelayedOperationsEnum.PutOnLitigationHold, Resources.ScheduledOperationDescription_Azure_PutLitigationHold},
      {ScheduleDelayedOperationsEnum.ConvertToSharedMailbox, Resources.ScheduledOperationDescription_Azure_ConvertToShared},
    };

    /// <summary>
    /// Returns a new details object in which only the sub-object for the current operation is set.
    /// It returns null for NotSet or any operation not listed. For example, PutOnLitigationHold
    /// with 30 days yields an object whose only set part holds LitigationHoldDurationDays = 30.
    /// </summary>
    public ScheduledOperationDetails GetOperationDetails()
    {
      if (_operation == ScheduleDelayedOperationsEnum.PutOnLitigationHold)
      {
        return new ScheduledOperationDetails
        {
          PutOnLitigationHoldScheduledOperation = new PutOnLitigationHoldScheduledOperation
          {
            LitigationHoldDurationDays = LitigationHoldDurationDays
          }
        };
      }
      else if (_operation == ScheduleDelayedOperationsEnum.RemoveLicense)
      {
        return new ScheduledOperationDetails
        {
          RemoveLicenseScheduledOperation = new RemoveLicenseScheduledOperation
          {
            ReplaceSkuIds = ReplaceSkuIds,
            RemoveOnPremRemoteMailbox = RemoveOnPremRemoteMailbox,
          }
        };
      }
      else if (_operation == ScheduleDelayedOperationsEnum.ConvertToSharedMailbox)
      {
        return new ScheduledOperationDetails
        {
          ConvertToSharedScheduledOperation = new ConvertToSharedScheduledOperation(),
        };
      }
      else if (_operation == ScheduleDelayedOperationsEnum.DeleteADObject)
      {
        return new ScheduledOperationDetails
        {
          DeleteADObjectScheduledOperation = new DeleteADObjectScheduledOperation
          {
            DeleteRelated365Object = DeleteRelatedMicrosoft365Account,
          }
        };
      }
      else if (_operation == ScheduleDelayedOperationsEnum.DeleteAzureObject)
      {
        return new ScheduledOperationDetails
        {
          DeleteAzureObjectScheduledOperation = new DeleteAzureObjectScheduledOperation
          {
            DeleteFromRecycleBin = DeleteAzureObjectFromRecycleBin,
          }
        };
      }
      else if (_operation == ScheduleDelayedOperationsEnum.CustomScript)
      {
        return new ScheduledOperationDetails
        {
          CustomScriptScheduledOperation = new CustomScriptScheduledOperation
          {
            SuspendScript = SuspendScript,
            UndoSuspendScript = UndoSuspendScript,
          }
        };
      }
      else if (_operation == ScheduleDelayedOperationsEnum.MoveADObject)
      {
        // The map is keyed by domain DN.
        var mado = new MoveADObjectScheduledOperation
        {
          ObjectsMap = new Dictionary<string, ObjectStoreDataJson>()
        };
        // With no domain rows to edit, the saved move targets are kept as they were.
        if (_editMode && Items.Count == 0 && _onEditItem.OperationDetails?.MoveADObjectScheduledOperation?.ObjectsMap != null)
        {
          foreach (var entry in _onEditItem.OperationDetails.MoveADObjectScheduledOperation.ObjectsMap)
            mado.ObjectsMap[entry.Key] = entry.Value;
        }
        // Each row writes its entry even when its data is empty, and it overwrites any copied
        // entry with the same key. For example, rows for two domains give a map with exactly two
        // entries, whatever the saved item held.
        foreach (var item in Items)
        {
          mado.ObjectsMap[item.DomainDn] = item.Data;
        }
        return new ScheduledOperationDetails
        {
          MoveADObjectScheduledOperation = mado,
        };
      }
      else if (_operation == ScheduleDelayedOperationsEnum.MoveAzureObject)
      {
        return new ScheduledOperationDetails
        {
          MoveAzureObjectScheduledOperation = new MoveAzureObjectScheduledOperation
          {
            Expression = AzureAUExpression,
            Object = AzureAUObject,
          }
        };
      }
      return null;
    }

    /// <summary>
    /// Built on first read and then cached. The key is the display name and the value is the
    /// operation, swapped from the source dictionary. Mode "AD" keeps only DeleteADObject,
    /// MoveADObject and CustomScript. Mode "Office" keeps everything except the two AD operations.
    /// Any other mode keeps all operations, in the source dictionary's order.
    /// </summary>
    public List<KeyValuePair<string, ScheduleDelayedOperationsEnum>> AllowedOperationsList
    {
      get
      {
        if (_allowedOperationsList.Count == 0)
        {
          foreach (var operation in ScheduleDelayedOperationsNode.DicOperationToName)
          {
            if (_rootCtrl.WorkingMode.Mode == "AD")
            {
              if (operation.Key != ScheduleDelayedOperationsEnum.DeleteADObject &&
                  operation.Key != ScheduleDelayedOperationsEnum.MoveADObject &&
                  operation.Key != ScheduleDelayedOperationsEnum.CustomScript) continue;
            }
            else if (_rootCtrl.WorkingMode.Mode == "Office")
            {
              if (operation.Key == ScheduleDelayedOperationsEnum.DeleteADObject ||
                  operation.Key == ScheduleDelayedOperationsEnum.MoveADObject)
              {
                continue;
              }
            }
            _allowedOperationsList.Add(
              new KeyValuePair<string, ScheduleDelayedOperationsEnum>(operation.Value, operation.Key));
          }
        }
        return _allowedOperationsList;
      }
    }

    /// <summary>
    /// Hwnd must be set before this runs. Setting DialogResult to true ends the modal dialog. The
    /// command is disabled while IsBusy is true.
    /// </summary>
    public ICommand OKCommand
    {
      get
      {
        return new RCommand(() =>
        {
          Hwnd.DialogResult = true;
          Hwnd.Close();
        }, () => !IsBusy);
      }
    }

    public bool IsBusy
    {
      get { return _isBusy; }
      // Raises a notification on every set, even when the value is unchanged.
      set { _isBusy = value; Notify(() => IsBusy); }
    }

    /// <summary>
    /// Cache filled by AllowedOperationsList. Because the Count check sees it non-empty, it is
    /// never rebuilt after the first read.
    /// </summary>
    private List<KeyValuePair<string, ScheduleDelayedOperationsEnum>> _allowedOperationsList =
      new List<KeyValuePair<string, ScheduleDelayedOperationsEnum>>();
    private bool _editMode;
    private bool _isBusy;
    private ScheduleDelayedOperationsJson _onEditItem;
    private ScheduleDelayedOperationsControlVM _rootCtrl;
    private ScheduleDelayedOperationsEnum _operation;
    private ICollectionView children;
  }
}
