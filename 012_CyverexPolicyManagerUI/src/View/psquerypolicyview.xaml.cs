/*
 * User control for the query policy view that only loads its markup-defined content.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;

using NLog;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI.View
{
  public partial class PSQueryPolicyView : System.Windows.Controls.UserControl
  {
    public PSQueryPolicyView()
    {
      InitializeComponent();      
    }
  }
}
