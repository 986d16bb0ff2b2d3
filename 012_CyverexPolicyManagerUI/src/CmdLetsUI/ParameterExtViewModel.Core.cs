using System.ComponentModel;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// A parameter of a command as the parameter form shows it.
    /// </summary>
    public partial class ParameterExtViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
