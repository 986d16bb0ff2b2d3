using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;

using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
  /// <summary>
  /// One plan row. Only Id, EnforceMode, Error, Quota, Price and Tag go to XML. Name and the usage
  /// counts are rebuilt from config and server data.
  /// </summary>
  public class ConfigFileLicenseQuotaNode : INotifyPropertyChanged
  {
    private LicenseEnforcementQuotaModeEnum _enforceMode;
    private string _error;

    private int _quota;
    private Decimal _price;

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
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
    /// Gets or sets the root VM.
    /// </summary>
    /// <value>The root VM.</value>
    [XmlIgnore]
    public LicenseQotaVM RootVM { get; set; }

    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>The id.</value>
    [XmlAttribute("Id")]
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    [XmlIgnore]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the enforce mode.
    /// </summary>
    /// <value>The enforce mode.</value>
    [XmlAttribute("EnforceMode")]
    public LicenseEnforcementQuotaModeEnum EnforceMode
    {
      get
      {
        return _enforceMode;
      }
      set
      {
        _enforceMode = value;
        OnNotifyPropertyChanged("EnforceMode");
        // QuotaVisibility depends on the mode, so its binding is notified too.
        OnNotifyPropertyChanged("QuotaVisibility");
        // Persisted setters call RootVM.Update so SelectedItemsXml tracks each edit. Rows without
        // RootVM never do.
        if (RootVM != null)
          RootVM.Update();
      }
    }

    /// <summary>
    /// Gets the price format.
    /// </summary>
    /// <value>The price format.</value>
    [XmlIgnore]
    public string PriceFormat
    {
      get
      {
        // An appSettings value overrides the format. Otherwise C4 is used: currency with four
        // decimals.
        string licPriceFormat = ConfigurationManager.AppSettings["LicenseQuotaPriceFormat"];
        if (!string.IsNullOrWhiteSpace(licPriceFormat))
          return licPriceFormat;
        return "C4";
      }
    }

    /// <summary>
    /// Gets the license enforcement mode list.
    /// </summary>
    /// <value>The license enforcement mode list.</value>
    [XmlIgnore]
    public ObservableCollection<KeyValuePair<string, LicenseEnforcementQuotaModeEnum>>
      LicenseEnforcementModeList
    {
      get
      {
        return new ObservableCollection<KeyValuePair<string, LicenseEnforcementQuotaModeEnum>>
          {
            new KeyValuePair<string, LicenseEnforcementQuotaModeEnum>("Report assigned license only", LicenseEnforcementQuotaModeEnum.ReportAssigned),
            new KeyValuePair<string, LicenseEnforcementQuotaModeEnum>("Report overuse quota", LicenseEnforcementQuotaModeEnum.ReportOveruse),
            new KeyValuePair<string, LicenseEnforcementQuotaModeEnum>("Report and enforce quota", LicenseEnforcementQuotaModeEnum.ReportAndEnforce)
          };
      }
    }

    /// <summary>
    /// Gets or sets the assigned.
    /// </summary>
    /// <value>The assigned.</value>
    [XmlIgnore]
    public int Assigned { get; set; }

    /// <summary>
    /// Gets or sets the free initial.
    /// </summary>
    /// <value>The free initial.</value>
    [XmlIgnore]
    public int FreeInitial { get; set; }

    /// <summary>
    /// Gets or sets the quota initial.
    /// </summary>
    /// <value>The quota initial.</value>
    [XmlIgnore]
    public int QuotaInitial { get; set; }

    /// <summary>
    /// Gets the free.
    /// </summary>
    /// <value>The free.</value>
    [XmlIgnore]
    public string Free
    {
      get
      {
        // Example: Quota 10 and Assigned 4 give Free 6 and Overage 0. Quota 10 and Assigned 13
        // give Free 0 and Overage -3.
        return Math.Max(Quota - Assigned, 0).ToString();
      }
    }

    /// <summary>
    /// Gets the overage.
    /// </summary>
    /// <value>The overage.</value>
    [XmlIgnore]
    public string Overage
    {
      get
      {
        // Overage is never positive.
        return Math.Min(Quota - Assigned, 0).ToString();
      }
    }

    /// <summary>
    /// Gets the overage brush.
    /// </summary>
    /// <value>The overage brush.</value>
    [XmlIgnore]
    public Brush OverageBrush
    {
      get
      {
        // The brush is red only while Assigned exceeds Quota.
        if (Math.Min(Quota - Assigned, 0) < 0)
          return Brushes.Red;
        else
          return Brushes.Black;
      }
    }

    /// <summary>
    /// Gets or sets the error.
    /// </summary>
    /// <value>The error.</value>
    [XmlAttribute("Error")]
    public string ErrorMessage
    {
      get
      {
        return _error;
      }
      set
      {
        _error = value;
        OnNotifyPropertyChanged("ErrorMessage");
        if (RootVM != null)
          RootVM.Update();
      }
    }

    /// <summary>
    /// Gets the error message editor.
    /// </summary>
    /// <value>The error message editor.</value>
    public ICommand ErrorMessageEditor
    {
      get
      {
        return new RCommand(
          delegate()
          {
            MultiLineEditor docEditor = new MultiLineEditor("HTML");

            // A null message opens as empty text.
            VMMultiLine vm = new VMMultiLine
            {
              Hwnd = docEditor,
              TextDoc = ErrorMessage ?? "",
              InitialDoc = ErrorMessage ?? ""
            };

            // This requires RootVM to be set.
            docEditor.Owner = RootVM.ParentVM.Hwnd;
            docEditor.DataContext = vm;

            bool? result = docEditor.ShowDialog();
            // Only an accepted dialog writes back. Cancelling keeps the old message.
            if (result == true)
            {
              ErrorMessage = vm.TextDoc;
            }
          },
          delegate()
          {
            return true;
          });
      }
    }

    /// <summary>
    /// Gets or sets the quota.
    /// </summary>
    /// <value>The quota.</value>
    [XmlAttribute("Quota")]
    public int Quota
    {
      get
      {
        return _quota;
      }
      set
      {
        _quota = value;
        OnNotifyPropertyChanged("Quota");
        // Assigned is a plain property, so only a Quota change refreshes Free, Overage and
        // OverageBrush.
        OnNotifyPropertyChanged("Overage");
        OnNotifyPropertyChanged("Free");
        OnNotifyPropertyChanged("OverageBrush");
        if (RootVM != null)
          RootVM.Update();
      }
    }
    /// <summary>
    /// Gets the quota visibility.
    /// </summary>
    /// <value>The quota visibility.</value>
    public Visibility QuotaVisibility
    {
      get
      {
        // Hidden rather than Collapsed, so the row keeps its layout when the quota box disappears.
        if (EnforceMode == LicenseEnforcementQuotaModeEnum.ReportAssigned)
        {
          //hidden quota control for this mode
          return Visibility.Hidden;
        }
        return Visibility.Visible;
      }
    }

    /// <summary>
    /// Gets or sets the price.
    /// </summary>
    /// <value>The price.</value>
    [XmlAttribute("Price")]
    public Decimal Price
    {
      get
      {
        return _price;
      }
      set
      {
        _price = value;
        OnNotifyPropertyChanged("Price");
        if (RootVM != null)
          RootVM.Update();
      }
    }

    /// <summary>
    /// Gets or sets the tag.
    /// </summary>
    /// <value>The tag.</value>
    [XmlAttribute("Tag")]
    public string Tag { get; set; }
  }

  [Serializable]
  [XmlRoot(ElementName = "RootNode")]
  public class ConfigFileLicenseQuotaRootNode
  {
    [XmlAttribute("Enabled")]
    public bool Enabled { get; set; }

    [XmlElement("NotificationContacts")]
    public string NotificationContacts { get; set; }

    [XmlElement("Node")]
    public List<ConfigFileLicenseQuotaNode> Children { get; set; }

    /// <summary>
    /// A single serializer is shared, since XmlSerializer construction is costly.
    /// </summary>
    [XmlIgnore]
    private static System.Xml.Serialization.XmlSerializer _serializer =
      new System.Xml.Serialization.XmlSerializer(typeof(ConfigFileLicenseQuotaRootNode));

    /// <summary>
    /// Froms the XML.
    /// </summary>
    /// <param name="strXml">The STR XML.</param>
    /// <returns></returns>
    public static ConfigFileLicenseQuotaRootNode FromXml(string strXml)
    {
      using (System.IO.StringReader sr = new System.IO.StringReader(strXml))
      {
        using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(sr))
        {
          // Malformed XML makes Deserialize throw. BuildNodes catches it.
          return _serializer.Deserialize(reader) as ConfigFileLicenseQuotaRootNode;
        }
      }
    }

    /// <summary>
    /// To the XML.
    /// </summary>
    /// <returns></returns>
    public string ToXml()
    {
      System.Text.StringBuilder str = new System.Text.StringBuilder();
      // The declaration is written by hand and the writer's own is omitted, so output always
      // starts with this line. BuildNodes trims leading whitespace before parsing, since a
      // declaration must come first.
      str.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
      System.Xml.XmlWriterSettings settings =
        new System.Xml.XmlWriterSettings()
        {
          Indent = true,
          Encoding = System.Text.Encoding.Unicode,
          OmitXmlDeclaration = true
        };
      using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(str, settings))
      {
        _serializer.Serialize(xmlWriter, this);
      }
      return str.ToString();
    }
  }
}
