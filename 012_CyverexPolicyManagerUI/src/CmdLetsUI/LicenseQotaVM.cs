/*
 * Backs the license quota editor by merging three sources into Items: the configuration XML lists
 * the available plans, the saved selection XML gives each plan's quota, price, enforcement mode
 * and error text, and server-calculated data gives assigned and free counts. BuildNodes performs
 * that merge, and Items is shown through a sorted view that is filtered by license profile. Edits
 * to a node, the enabled flag or the notification contacts call Update, which serializes the
 * current state into SelectedItemsXml. Setting ConfigurationXml triggers a build, and RefreshList
 * re-serializes, reloads calculated data and rebuilds; exceptions while loading or serializing are
 * swallowed and leave partial or previous results in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;


namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
  public partial class LicenseQotaVM : INotifyPropertyChanged, IMembershipTusteeParent
  {
    /// <summary>
    /// BuildNodes writes this field directly from the saved XML, so loading neither calls Update
    /// nor raises a change notification for Enabled.
    /// </summary>
    private bool _enabled;
    private ICollectionView children;
    private Guid _profileFilter;

    /// <summary>
    /// Latest output of Update; it is an empty string whenever Items is empty.
    /// </summary>
    private string _selectedItemsXml;
    private List<LicenseProfileData> _licenseProfile;
    /// <summary>
    /// Maps each license profile id to the plan ids that profile shows; BuildNodes rebuilds it and
    /// Filter reads it.
    /// </summary>
    private Dictionary<Guid, List<string>> _licenseProfilePlansToShow;
    private LicenseProfilesGeneralSettings _gSettings;

    /// <summary>
    /// The outage error text
    /// </summary>
    /// <value>
    /// The outage error text.
    /// </value>
    public string OutageErrorText
    {
      get
      {
        // A Secondary replication role gets the publisher-only message, and any other role gets
        // the no-data message.
        if (RootNode.GetRootNode().ParentVM.ReplicationRole == ReplicationRoleEnum.Secondary)
        {
          return "Office 365 License Quota configuration available only on Publisher.";
        }
        return "No license information.";
      }
    }

    /// <summary>
    /// Gets the main grid visibility.
    /// </summary>
    /// <value>The main grid visibility.</value>
    public Visibility MainGridVisibility
    {
      get
      {
        // Collapsed when no plans are loaded or on a Secondary replica; MainGridNoDataVisibility
        // shows exactly the opposite.
        if ((Items == null || Items.Count == 0) || RootNode.GetRootNode().ParentVM.ReplicationRole == ReplicationRoleEnum.Secondary)
        {
          return Visibility.Collapsed;
        }
        return Visibility.Visible;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="LicenseQotaVM"/> is enabled.
    /// </summary>
    /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
    public bool Enabled
    {
      get { return _enabled; }
      set
      {
        _enabled = value;
        // Update runs before the notification, so SelectedItemsXml already carries the new flag
        // when listeners react.
        Update();
        OnNotifyPropertyChanged("Enabled");
      }
    }

    /// <summary>
    /// Gets the refresh list.
    /// </summary>
    /// <value>The refresh list.</value>
    public ICommand RefreshList
    {
      get
      {
        return new RCommand(
          delegate()
          {
            // Serializing first and feeding the result back as InitCheckedItems makes the rebuild
            // keep quotas, prices and modes edited in the grid.
            Update();
            InitCheckedItems = SelectedItemsXml;
            GetCurrentLicenseQuotaCalculated();
            BuildNodes(true);
            // Re-serializes so SelectedItemsXml matches the rebuilt list.
            Update();
            if (Children != null)
              Children.Refresh();
          },
          delegate()
          {
            return true;
          });
      }
    }

    /// <summary>
    /// Gets the main grid no data visibility.
    /// </summary>
    /// <value>The main grid no data visibility.</value>
    public Visibility MainGridNoDataVisibility
    {
      get
      {
        if (MainGridVisibility == Visibility.Collapsed)
        {
          return Visibility.Visible;
        }
        return Visibility.Collapsed;
      }
    }
    public List<KeyValuePair<Guid, string>> ProfilesFilter { get; set; }

    public Visibility LicenseProfileFilterVisibility
    {
      get
      {
        // The profile combo needs at least one entry, which BuildNodes adds only when profiles
        // exist, plus loaded plans and a non-Secondary role.
        if (ProfilesFilter == null || ProfilesFilter.Count <= 0 || Items == null || Items.Count <= 0 || RootNode.GetRootNode().ParentVM.ReplicationRole == ReplicationRoleEnum.Secondary)
          return Visibility.Collapsed;
        return Visibility.Visible;
      }
    }
    /// <summary>
    /// Gets or sets the items.
    /// </summary>
    /// <value>The items.</value>
    private MTObservableCollection<ConfigFileLicenseQuotaNode> Items { get; set; }

    /// <summary>
    /// Gets the children.
    /// </summary>
    /// <value>The children.</value>
    public ICollectionView Children
    {
      get
      {
        // Created on first access as the default view over Items, sorted by Name ascending with
        // Filter as predicate; later calls return the same view, so a Refresh is needed after
        // ProfileFilter changes.
        if (children == null)
        {
          if (Items == null)
          {
            Items = new MTObservableCollection<ConfigFileLicenseQuotaNode>();
          }
          children = CollectionViewSource.GetDefaultView(Items) as CollectionView;
          if (children.CanSort)
          {
            Children.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
          }

          Children.Filter = new Predicate<object>(Filter);
        }
        return children;
      }
    }

    public string InitCheckedItems { get; set; }

    public string LastCalculatedData { get; set; }

    public CommunicationMgr CommMgr { get; set; }

    public LicenseQuotaData LicenseQuotaCalculated { get; set; }

    public void GetCurrentLicenseQuotaCalculated()
    {
      if (CommMgr != null)
      {
        // The reply is expected as a time text and quota XML joined by "~@@~"; for "T~@@~<xml>"
        // LastCalculatedData becomes "T" and "<xml>" is parsed. An empty reply or one without the
        // separator leaves both properties unchanged, and if parsing throws, LastCalculatedData is
        // already updated while LicenseQuotaCalculated keeps its old value.
        var lic = CommMgr.GetParameterContent(string.Format("GetWebQueryLicenseQuotaInfo_{0}", RuleId));
        if (!string.IsNullOrWhiteSpace(lic))
        {
          //from server return :  LastDT~@@~{licenseData}
          try
          {
            if (lic.Contains("~@@~"))
            {
              string[] aLic = lic.Split(new string[] { "~@@~" }, StringSplitOptions.None);
              LastCalculatedData = aLic[0];
              LicenseQuotaCalculated = LicenseQuotaData.FromXml(aLic[1]);
            }
          }
          catch
          {
          }
        }
      }
    }

    public string RuleId { get; set; }

    public Guid ProfileFilter
    {
      get
      {
        return _profileFilter;
      }
      set
      {
        // Only a real change notifies, so the constructor's assignment of Guid.Empty changes
        // nothing; the view is refreshed only when the profile list has entries.
        if (_profileFilter != value)
        {
          _profileFilter = value;
          Notify("ProfileFilter");
          if (ProfilesFilter != null && ProfilesFilter.Count > 0)
          {
            if (Children != null)
              Children.Refresh();
          }
        }
      }
    }

    private bool Filter(object item)
    {
      // A null item is excluded. With Guid.Empty, or a profile id missing from the map, every plan
      // passes; otherwise the plan's Id must appear in that profile's list, compared
      // case-sensitively.
      ConfigFileLicenseQuotaNode plan = (ConfigFileLicenseQuotaNode)item;
      if (plan == null)
      {
        return false;
      }
      if (ProfileFilter != Guid.Empty)
      {
        if (_licenseProfilePlansToShow.ContainsKey(ProfileFilter))
        {
          return _licenseProfilePlansToShow[ProfileFilter].Contains(plan.Id);
        }
      }
      return true;
    }

    public LicenseQotaVM()
    {
      Items = new MTObservableCollection<ConfigFileLicenseQuotaNode>();
      ProfilesFilter = new List<KeyValuePair<Guid, string>>();
      ProfileFilter = Guid.Empty;
    }

    /// <summary>
    /// Gets or sets the selected items XML.
    /// </summary>
    /// <value>The selected items XML.</value>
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

    /// <summary>
    /// Plans are collected in a temporary list and Items is replaced only at the end, so an
    /// exception keeps the plans built before it.
    /// </summary>
    private void BuildNodes(bool update)
    {
      List<ConfigFileLicenseQuotaNode> tmplItems = new List<ConfigFileLicenseQuotaNode>();
      try
      {
        ConfigFileLicenseQuotaRootNode dtree = null;
        if (!string.IsNullOrWhiteSpace(InitCheckedItems))
        {
          // NotificationContacts is set through its property, whose Update call serializes Items
          // as they stand, which is still the previous list.
          dtree = ConfigFileLicenseQuotaRootNode.FromXml(InitCheckedItems.Trim(new Char[] { '\r', '\n', ' ' }));
          _enabled = dtree.Enabled;
          NotificationContacts = dtree.NotificationContacts;
        }
        if (!string.IsNullOrWhiteSpace(_configXml))
        {
          ConfigFileRootNode cf = ConfigFileRootNode.FromXml(_configXml.Trim(new Char[] { '\r', '\n', ' ' }));
          if (cf != null)
          {
            foreach (ConfigFileNode plan in cf.Children)
            {
              LicenseEnforcementQuotaModeEnum enforceMode = LicenseEnforcementQuotaModeEnum.ReportAssigned;
              Decimal price = new Decimal();
              int quota = 0;
              int assigned = 0;
              int free = 0;
              string errorMessage = string.Empty;
              // Saved values and calculated counts are both looked up only when the saved XML had
              // a child list; otherwise each plan keeps the defaults of ReportAssigned mode, zero
              // quota and price and an empty error.
              if (dtree != null && dtree.Children != null)
              {
                ConfigFileLicenseQuotaNode sred = dtree.Children.Find(delegate(ConfigFileLicenseQuotaNode s)
                {
                  // Saved nodes match on Id and calculated records on SkuId, both compared with
                  // the plan Id ignoring case.
                  return (string.Compare(s.Id, plan.Id, StringComparison.OrdinalIgnoreCase) == 0);
                });
                if (sred != null)
                {
                  price = sred.Price;
                  enforceMode = sred.EnforceMode;
                  quota = sred.Quota;
                  errorMessage = sred.ErrorMessage;
                }
                if (LicenseQuotaCalculated != null && LicenseQuotaCalculated.Data != null && LicenseQuotaCalculated.Data.Count > 0)
                {
                  var tmp = LicenseQuotaCalculated.Data.Find((LicenseQuotaDataRecord r) => { return (string.Compare(r.SkuId, plan.Id, StringComparison.OrdinalIgnoreCase) == 0); });
                  if (tmp != null)
                  {
                    assigned = tmp.Assigned;
                    free = tmp.Free;
                  }
                }
              }
              // Quota and Price are assigned before RootVM, so they trigger no Update; EnforceMode
              // and ErrorMessage come after it and each call Update, which serializes the current
              // Items rather than this new list. QuotaInitial and FreeInitial keep the loaded
              // values.
              var fs = new ConfigFileLicenseQuotaNode
              {
                Name = plan.Name,
                Id = plan.Id,
                Quota = quota,
                Price = price,
                RootVM = this,
                Assigned = assigned,
                FreeInitial = free,
                QuotaInitial = quota,
                EnforceMode = enforceMode,
                ErrorMessage = errorMessage
              };
              tmplItems.Add(fs);
            }
          }
        }
        //filter
        ProfilesFilter.Clear();
        // Profile data is reloaded on every build; the "<No filter>" entry with Guid.Empty is
        // added only when at least one profile exists.
        _licenseProfile = RootNode.GetLicenseProfiles(RootNode.GetRootNode().ParentVM.CommunicationManager);
        _gSettings = ParentVM.CommunicationManager.GetLicenseProfilesGeneralSettings();
        _licenseProfilePlansToShow = new Dictionary<Guid, List<string>>();
        if (_licenseProfile != null && _licenseProfile.Count > 0)
        {
          //reset filter
          ProfilesFilter.Add(new KeyValuePair<Guid, string>(Guid.Empty, "<No filter>"));
          List<string> currentPlanForFilter = tmplItems.Select(pl => pl.Id).ToList<string>();
          foreach (LicenseProfileData licProfile in _licenseProfile)
          {
            ProfilesFilter.Add(new KeyValuePair<Guid, string>(licProfile.Id, licProfile.Name));
            _licenseProfilePlansToShow[licProfile.Id] = new List<string>();
            if (licProfile.Definitons != null && licProfile.Definitons.Count > 0)
            {
              //check "All" license profile item
              bool allEnforceEnabled = false;
              // When the "[***]" definition has one of the three report enforcements, every
              // current plan with no explicit definition and not in the disabled SKU list is shown
              // for this profile.
              LicenseProfileDefiniton rAll = licProfile.Definitons.Find((LicenseProfileDefiniton z) => { return z.PlanId == "[***]"; });
              if (rAll != null)
              {
                allEnforceEnabled = (rAll.Enforcement == EnforcementEnum.ReportOverage || rAll.Enforcement == EnforcementEnum.Report || rAll.Enforcement == EnforcementEnum.ReportAssigned);
              }
              List<string> disabledPlanSkus = new List<string>();
              if (_gSettings != null && _gSettings.DisabledSkuIds != null && _gSettings.DisabledSkuIds.Count > 0)
              {
                disabledPlanSkus = _gSettings.DisabledSkuIds;
              }
              HashSet<string> definedRecords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
              foreach (LicenseProfileDefiniton rec in licProfile.Definitons)
              {
                if (rec.PlanId == "[***]")
                  continue;
                definedRecords.Add(rec.PlanId);
                // An explicit definition with any other enforcement still lands in definedRecords,
                // so the "[***]" rule cannot add that plan. Example: A=Report, B=another
                // enforcement, "[***]"=Report, plans A, B, C, D with D disabled, which shows A and
                // C.
                if (rec.Enforcement == EnforcementEnum.ReportAssigned || rec.Enforcement == EnforcementEnum.Report || rec.Enforcement == EnforcementEnum.ReportOverage)
                {
                  if (!_licenseProfilePlansToShow[licProfile.Id].Contains(rec.PlanId))
                    _licenseProfilePlansToShow[licProfile.Id].Add(rec.PlanId);
                }
              }
              foreach (string sk in currentPlanForFilter)
              {
                if (!definedRecords.Contains(sk) && allEnforceEnabled)// not defined explicitly
                {
                  //profile contains definitions and "[ALL]" skus is set to report or report-enforce
                  //check disabled skus
                  if (!disabledPlanSkus.Contains(sk))
                  {
                    //this lic skus is not _disabled in config and enabled by profile
                    if (!_licenseProfilePlansToShow[licProfile.Id].Contains(sk))
                    {
                      _licenseProfilePlansToShow[licProfile.Id].Add(sk);
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch
      {
      }
      // Runs even after a swallowed exception, so Items always reflects whatever tmplItems holds.
      Items.Clear();
      foreach (var item in tmplItems)
      {
        Items.Add(item);
      }
      OnNotifyPropertyChanged("Items");
      OnNotifyPropertyChanged("Children");
      OnNotifyPropertyChanged("ConfigurationXml");
    }

    private string _configXml;
    /// <summary>
    /// Gets or sets the configuration XML.
    /// </summary>
    /// <value>The configuration XML.</value>
    public string ConfigurationXml
    {
      get
      {
        return _configXml;
      }
      set
      {
        _configXml = value;
        // Every assignment rebuilds the list from the new configuration and InitCheckedItems, with
        // no check that the value changed.
        BuildNodes(false);
        OnNotifyPropertyChanged("ConfigurationXml");
      }
    }

    /// <summary>
    /// Gets the target extension.
    /// </summary>
    /// <returns></returns>
    public string GetTargetExtension()
    {
      return "PM.Ext.AD,Office365Ext";
    }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is busy.
    /// </summary>
    /// <value><c>true</c> if this instance is busy; otherwise, <c>false</c>.</value>
    public bool IsBusy
    {
      // Reads false without a parent, and a set without a parent is ignored.
      get { return ParentVM != null && ParentVM.IsBusy; }
      set
      {
        if (ParentVM != null)
          ParentVM.IsBusy = value;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is trustee working mode.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is trustee working mode; otherwise, <c>false</c>.
    /// </value>
    public bool IsTrusteeWorkingMode
    {
      get { return true; }
    }

    /// <summary>
    /// Notifies the specified property.
    /// </summary>
    /// <param name="property">The property.</param>
    public void Notify(string property)
    {
      OnNotifyPropertyChanged(property);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnNotifyPropertyChanged(string propertyName)
    {
      var handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Gets the parent vm.
    /// </summary>
    /// <value>The parent vm.</value>
    public ConfigWindowViewModel ParentVM
    {
      get
      {
        return RootNode.GetRootNode().ParentVM;
      }
    }

    private string _notificationContacts;
    /// <summary>
    /// Gets or sets the notification contacts.
    /// </summary>
    /// <value>The notification contacts.</value>
    public string NotificationContacts
    {
      get
      {
        return _notificationContacts;
      }
      set
      {
        _notificationContacts = value;
        Notify("NotificationContacts");
        Update();
      }
    }

    /// <summary>
    /// Updates this instance.
    /// </summary>
    public void Update()
    {
      // An empty list yields an empty string rather than an XML root with no nodes.
      if (Items == null || Items.Count == 0)
      {
        SelectedItemsXml = string.Empty;
        return;
      }

      ConfigFileLicenseQuotaRootNode root = new ConfigFileLicenseQuotaRootNode();
      root.Children = new List<ConfigFileLicenseQuotaNode>();
      root.Enabled = Enabled;
      root.NotificationContacts = NotificationContacts;   
      
      foreach (ConfigFileLicenseQuotaNode item in Items)
      {
        // Copies are made without RootVM, so their setters do not call Update again; only
        // XML-attribute properties are written, so Name, Assigned and the initial values never
        // reach the output.
        var fs = new ConfigFileLicenseQuotaNode
        {
          Id = item.Id,
          Name = item.Name,
          Quota = item.Quota,
          ErrorMessage = item.ErrorMessage,
          Price = item.Price,
          EnforceMode = item.EnforceMode
        };
        root.Children.Add(fs);
      }
      try
      {
        // A serialization failure is swallowed and SelectedItemsXml keeps its previous value.
        SelectedItemsXml = root.ToXml();
        OnNotifyPropertyChanged("SelectedItemsXml");
      }
      catch
      {
      }
    }
  }
}
