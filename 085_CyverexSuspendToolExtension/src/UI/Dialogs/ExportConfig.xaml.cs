/*
 * Window whose export button hands the window itself to a callback supplied by its creator, plus a
 * link that opens a help page in the default handler.
 */
using Microsoft.Win32;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    using System.Diagnostics;
    using System.Windows;

    /// <summary>
    /// Interaction logic for ExportConfig.xaml
    /// </summary>
    public partial class ExportConfig : Window
    {
        public delegate void ExportDlg(Window hwnd);

        ExportDlg _showDlg;

        public ExportConfig(ExportDlg showDlg) 
        {
            // The field starts null, so += simply stores showDlg; if null is passed, the export
            // button does nothing.
            _showDlg += showDlg;

            InitializeComponent();
        }

        private void buttonExport_Click(object sender, RoutedEventArgs e)
        {
            if (_showDlg != null)
            {
                _showDlg(this);
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://kb.vendor.example/kb-20141107-1/");
        }
    }
}
