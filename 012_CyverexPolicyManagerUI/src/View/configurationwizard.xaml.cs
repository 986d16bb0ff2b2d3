/*
 * Partial code-behind that only calls InitializeComponent to load its XAML and defines nothing
 * else.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Controls;
using System.Windows.Controls;
namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ConfigurationWizard.xaml
    /// </summary>
    public partial class ConfigurationWizard
    {
        public ConfigurationWizard()
        {
            InitializeComponent();
        }



    }
}
