using System.Windows;

namespace Cyverex.Suspend
{
    /// <summary>
    /// The WPF application behind the About dialog; it lives until ShutDownWPF, not until its last window closes.
    /// </summary>
    public class App : Application
    {
        public void InitDictionaries()
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        public void ShutDownWPF()
        {
            Shutdown();
        }
    }
}
