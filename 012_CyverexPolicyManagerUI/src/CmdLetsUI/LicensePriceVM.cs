/*
 * Builds a grid of priced items from a configuration XML and writes the edited prices back out as
 * XML in SelectedItemsXml. Each item's starting price comes from a saved price XML held in
 * InitCheckedItems. Setting ConfigurationXml rebuilds the item list, drops the cached sorted view
 * and raises change notifications for the grid and its visibility. Every node points back to the
 * view model, so changing a node's Price calls Update, which serializes all items again.
 * InitCheckedItems must be set before ConfigurationXml, because prices are looked up only while
 * the configuration is parsed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Xml.Serialization;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
	public class LicensePriceVM : System.ComponentModel.INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Copies the event to a local first, so a handler removed between the null check and the
		/// call cannot lead to invoking null.
		/// </summary>
		void OnNotifyPropertyChanged(string propertyName)
		{
			var eh = PropertyChanged;
			if (eh != null)
			{
				eh(this, new PropertyChangedEventArgs(propertyName));
			}
		}


		/// <summary>
		/// Collapsed while there are no items and visible otherwise. It is worked out on each read,
		/// and bindings refresh only when the ConfigurationXml setter raises its notifications.
		/// </summary>
		public System.Windows.Visibility MainGridVisibility
		{
			get
			{
				if (Items == null || Items.Count <= 0)
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}
		/// <summary>
		/// Always the opposite of MainGridVisibility, so exactly one of the grid and its no-data
		/// panel is shown.
		/// </summary>
		public System.Windows.Visibility MainGridNoDataVisibility
		{
			get
			{
				if (MainGridVisibility != Visibility.Collapsed)
					return Visibility.Collapsed;
				return Visibility.Visible;
			}
		}

		private List<ConfigFilePriceNode> Items { get; set; }

		private ICollectionView children;
		/// <summary>
		/// Built on first read over the current Items list and then cached. It is sorted by Name
		/// ascending when the view supports sorting.
		/// </summary>
		public ICollectionView Children
		{
			get
			{
				if (children == null)
				{
					children = (CollectionView)CollectionViewSource.GetDefaultView(Items ?? new List<ConfigFilePriceNode>());
					if (children.CanSort)
					{
						Children.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
					}
				}
				return children;
			}

		}

		/// <summary>
		/// Uses the same ConfigFilePriceRootNode format that Update writes, so an earlier
		/// SelectedItemsXml can be passed back in here.
		/// </summary>
		public string InitCheckedItems { get; set; }
		public LicensePriceVM()
		{
			Items = new List<ConfigFilePriceNode>();
		}

		

		private string _selectedItemsXml;
		public string SelectedItemsXml
		{
			get { return _selectedItemsXml; }
			set { _selectedItemsXml = value; OnNotifyPropertyChanged("SelectedItemsXml"); }
		}

		private string _configXml;
		public string ConfigurationXml
		{
			get { return _configXml; }
			set
			{
				_configXml = value;

				List<ConfigFilePriceNode> lst = new List<ConfigFilePriceNode>();
				try
				{
                    ConfigFilePriceRootNode initvalue = null;
				    if (string.IsNullOrWhiteSpace(InitCheckedItems) == false)
				    {
                        // Trim strips only leading and trailing carriage returns, line feeds and
                        // spaces.
                        initvalue = ConfigFilePriceRootNode.FromXml(InitCheckedItems.Trim('\r', '\n',' '));

				    }

					if (!string.IsNullOrWhiteSpace(_configXml))
					{
						ConfigFileRootNode root = ConfigFileRootNode.FromXml(_configXml.Trim('\r','\n',' '));
						if (root != null)
						{
							foreach(ConfigFileNode item in root.Children)
							{
							    decimal price = 0;
                                if (initvalue != null && initvalue.Children != null)
                                {
                                    // Ids match ordinally, ignoring case, and the first match
                                    // wins. For example, a saved Id "abc" with Price 5 gives a
                                    // config item "ABC" the price 5, while an item with no match
                                    // keeps 0.
                                    var temp = initvalue.Children.Find(r => string.Compare(r.Id, item.Id, StringComparison.OrdinalIgnoreCase) == 0);
                                    if (temp != null)
                                        price = temp.Price;
                                }

							    // The initializer assigns Price before RootVM, so setting the
							    // price here does not start Update while loading.
							    ConfigFilePriceNode node = new ConfigFilePriceNode() { Name = item.Name, Id = item.Id, Price = price, RootVM = this };
								lst.Add(node);
							}
						}
					}
				}
				catch
				{
				}
				// Any parse error is swallowed. Items then holds only the nodes built before the
				// failure, possibly none, and the no-data panel shows if the list is empty.
				Items = lst;  
				// Clearing the cache makes the next read of Children wrap the new list.
				children = null;

				OnNotifyPropertyChanged("Children");
				OnNotifyPropertyChanged("MainGridVisibility");
				OnNotifyPropertyChanged("MainGridNoDataVisibility");

				OnNotifyPropertyChanged("ConfigurationXml");
			}
		}

		/// <summary>
		/// Called from every node's Price setter. It rebuilds the price XML from all items, and
		/// with no items it stores an empty string.
		/// </summary>
		public void Update()
		{
			if (Items == null || Items.Count == 0)
			{
				SelectedItemsXml = string.Empty;
				return;
			}


			ConfigFilePriceRootNode root = new ConfigFilePriceRootNode();
			root.Children = new List<ConfigFilePriceNode>();
			foreach (var item in Items)
			{
				// The copies get no RootVM and no Tag, so writing them does not call back into
				// Update.
				ConfigFilePriceNode node = new ConfigFilePriceNode { Id = item.Id, Name = item.Name, Price = item.Price };
				root.Children.Add(node);
			}

			try
			{
				// If serialization throws, SelectedItemsXml keeps its previous value.
				SelectedItemsXml = root.ToXml();
				OnNotifyPropertyChanged("SelectedItemsXml");

			}
			catch
			{

			}
		}



	}



	public class ConfigFilePriceNode : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		void OnNotifyPropertyChanged(string propertyName)
		{
			var eh = PropertyChanged;
			if (eh != null)
			{
				eh(this, new PropertyChangedEventArgs(propertyName));
			}
		}




		/// <summary>
		/// Left out of the XML; it only links a node back to its view model.
		/// </summary>
		[XmlIgnore]
		public LicensePriceVM RootVM { get; set; }

		[XmlAttribute("Id")]
		public string Id { get; set; }

		[XmlAttribute("Name")]
		public string Name { get; set; }

		private decimal _price;
		[XmlAttribute("Price")]
		public decimal Price
		{
			get { return _price; }
			// Raises the change and then reruns Update on the owning view model, so
			// SelectedItemsXml follows every price edit.
			set
			{
				_price = value;
				OnNotifyPropertyChanged("Price");

				if (RootVM != null)
				{
					RootVM.Update();
				}
			}
		}

		[XmlAttribute("Tag")]
		public string Tag { get; set; }

	

	}


	[System.Serializable]
	[XmlRoot(ElementName = "RootNode")]
	public class ConfigFilePriceRootNode 
	{

		/// <summary>
		/// One serializer is shared by reads and writes. The root element is "RootNode", with one
		/// "Node" element per child whose values are attributes.
		/// </summary>
		[XmlIgnore]
		static System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(ConfigFilePriceRootNode));

		[XmlElement("Node")]
		public List<ConfigFilePriceNode> Children { get; set; }


		public static ConfigFilePriceRootNode FromXml(string strXml)
		{
			ConfigFilePriceRootNode obj = null;
			using (System.IO.StringReader stReader = new System.IO.StringReader(strXml))
			{
				using (System.Xml.XmlTextReader rd = new System.Xml.XmlTextReader(stReader))
				{
				    // DTDs are rejected and no resolver is set, so nothing outside the string is
				    // loaded while reading. The method returns null if the result is not a
				    // ConfigFilePriceRootNode.
				    rd.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
				    rd.XmlResolver = null;
				    obj = _serializer.Deserialize(rd) as ConfigFilePriceRootNode;
				}
			}
			return obj;
		}

		public string ToXml()
		{
			System.Text.StringBuilder strRet = new System.Text.StringBuilder();
			// Writes its own utf-16 declaration and turns off the writer's declaration, which
			// matches the UTF-16 text held by the StringBuilder.
			strRet.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
			System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings()
			{
				Indent = true,
				Encoding = System.Text.Encoding.Unicode,
				OmitXmlDeclaration = true
			};

			using (System.Xml.XmlWriter xmlTextWriter = System.Xml.XmlWriter.Create(strRet, settings))
			{
				_serializer.Serialize(xmlTextWriter, this);
			}

			return strRet.ToString();
		}
	}



}
