/*
 * Loads the shared WPF styles used by this extension's windows: the Cyverex.CommonUI tile and
 * general styles, the Aero theme, and this assembly's own general styles. When the running
 * Application is this App, InitDictionaries merges them into its Resources once at startup and
 * keeps them. When another Application hosts the windows, ShowDialogSafe swaps in the same
 * dictionaries and this assembly as ResourceAssembly only for one modal dialog, then puts the
 * host's values back. App uses explicit shutdown, so it keeps running until ShutDownWPF is called.
 */
namespace Cyverex.SuspendTool.Extension.UI
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Windows;

    public static class MyExtensions
    {
        /// <summary>
        /// Shows the window modally with this extension's styles available, whichever Application
        /// is current, and returns the dialog result.
        /// </summary>
        public static bool? ShowDialogSafe(this Window wnd)
        {
            // With no Application object the window is never shown and the result is null rather
            // than false.
            if (Application.Current == null)
                return null;
            // Compares exact types, so a subclass of App also takes the swap-and-restore path.
            if (typeof(App) != Application.Current.GetType())
            {
                // Both host values are saved here so they can be put back once the dialog closes.
                var saveAssembly = Application.ResourceAssembly;
                var saveResources = Application.Current.Resources;
                Application.ResourceAssembly = Assembly.GetExecutingAssembly();
                string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
                if (codeBase.StartsWith("file:///"))
                    codeBase = codeBase.Remove(0, 8);
                // Cyverex.CommonUI.dll is loaded from this assembly's own folder so that the pack
                // URIs below naming Cyverex.CommonUI can resolve.
                Assembly.LoadFrom(string.Format("{0}\\{1}", Path.GetDirectoryName(codeBase), "Cyverex.CommonUI.dll"));
                ADUCMenuExtension.GetLogger().Trace(string.Format("{0}\\{1}", Path.GetDirectoryName(codeBase), "Cyverex.CommonUI.dll"));
                // A fresh dictionary replaces the host's, so the host's own resources are not
                // visible to the dialog while it is open.
                Application.Current.Resources = new ResourceDictionary();
                // Order matters: for a duplicate key WPF uses the later merged dictionary, so this
                // assembly's General.xaml, added last, overrides the shared and Aero styles.
                Application.Current.Resources.MergedDictionaries.Add(
                    new ResourceDictionary()
                    {
                        Source =
                            new Uri("pack://application:,,,/Cyverex.CommonUI,%20Version=1.0.0.0,%20Culture=neutral,%20PublicKeyToken=1b2baa8da22f5189;component/Styles/Tile.xaml", UriKind.RelativeOrAbsolute)
                    });
                Application.Current.Resources.MergedDictionaries.Add(
                    new ResourceDictionary()
                    {
                        Source =
                            new Uri("pack://application:,,,/PresentationFramework.Aero,%20Version=4.0.0.0,%20Culture=neutral,%20PublicKeyToken=31bf3856ad364e35;component/themes/aero.normalcolor.xaml", UriKind.RelativeOrAbsolute)
                    });
                Application.Current.Resources.MergedDictionaries.Add(
                    new ResourceDictionary()
                    {
                        Source =
                            new Uri("pack://application:,,,/Cyverex.CommonUI,%20Version=1.0.0.0,%20Culture=neutral,%20PublicKeyToken=1b2baa8da22f5189;component/Styles/General.xaml", UriKind.RelativeOrAbsolute)
                    });
                Application.Current.Resources.MergedDictionaries.Add(
                    new ResourceDictionary()
                    {
                        Source =
                            new Uri("/Cyverex.SuspendTool.Extension;component/UI/Styles/General.xaml", UriKind.RelativeOrAbsolute)
                    });
                // ShowDialog blocks until the window closes, so the restore below runs only after
                // the dialog is finished.
                bool? ret = wnd.ShowDialog();
                Application.ResourceAssembly = saveAssembly;
                Application.Current.Resources = saveResources;
                return ret;
            }
            else
                return wnd.ShowDialog();
        }
    }
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region METHODS

        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raises the System.Windows.Application.Startup event.
        /// </summary>
        /// <param name="e">A System.Windows.StartupEventArgs that contains the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // With explicit shutdown, closing the last window does not end the application;
            // ShutDownWPF must be called.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            base.OnStartup(e);

            // Runs after base.OnStartup, so the styles are merged once startup has been handled.
            InitDictionaries();
        }

        #endregion

        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Merges the same four dictionaries as ShowDialogSafe, in the same override order, but
        /// into this App's Resources with no later restore.
        /// </summary>
        public void InitDictionaries()
        {
            string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
            if (codeBase.StartsWith("file:///"))
                codeBase = codeBase.Remove(0, 8);
            Assembly.LoadFrom(string.Format("{0}\\{1}", Path.GetDirectoryName(codeBase), "Cyverex.CommonUI.dll"));
            ADUCMenuExtension.GetLogger().Trace(string.Format("{0}\\{1}", Path.GetDirectoryName(codeBase), "Cyverex.CommonUI.dll"));
            Application.ResourceAssembly = Assembly.GetExecutingAssembly();
            // Clearing first keeps repeated calls from stacking duplicate copies of the
            // dictionaries.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(
                new ResourceDictionary()
                {
                    Source =
                        new Uri("pack://application:,,,/Cyverex.CommonUI,%20Version=1.0.0.0,%20Culture=neutral,%20PublicKeyToken=1b2baa8da22f5189;component/Styles/Tile.xaml", UriKind.RelativeOrAbsolute)
                });
            Resources.MergedDictionaries.Add(
                new ResourceDictionary()
                {
                    Source =
                        new Uri("pack://application:,,,/PresentationFramework.Aero,%20Version=4.0.0.0,%20Culture=neutral,%20PublicKeyToken=31bf3856ad364e35;component/themes/aero.normalcolor.xaml", UriKind.RelativeOrAbsolute)
                });
            Resources.MergedDictionaries.Add(
                new ResourceDictionary()
                {
                    Source =
                        new Uri("pack://application:,,,/Cyverex.CommonUI,%20Version=1.0.0.0,%20Culture=neutral,%20PublicKeyToken=1b2baa8da22f5189;component/Styles/General.xaml", UriKind.RelativeOrAbsolute)
                });
            Resources.MergedDictionaries.Add(
                new ResourceDictionary()
                {
                    Source =
                        new Uri("/Cyverex.SuspendTool.Extension;component/UI/Styles/General.xaml", UriKind.RelativeOrAbsolute)
                });
        }

        internal void ShutDownWPF()
        {
            // Needed because OnStartup turns off automatic shutdown.
            this.Shutdown();
        }

        #endregion
    }
}
