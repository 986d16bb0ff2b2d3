using System.Threading.Tasks;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    /// <summary>
    /// One API of the admin consent list (Microsoft Graph): who consented, whether consent was granted and whether
    /// some of its permissions still lack it; Grant asks for the consent again while the list waits.
    /// </summary>
    public class AdminConsentNode : VMBase
    {
        private bool _isGrantInProgress;
        private bool _granted;

        public string Id { get; set; }

        public string Login { get; set; }

        public string APIName { get; set; }

        public bool IncompleteConsent { get; set; }

        public AdminConsentControlViewModel RootVM { get; set; }

        public bool Granted
        {
            get { return _granted; }
            set
            {
                _granted = value;
                Notify(nameof(Granted));
            }
        }

        /// <summary>True while the consent request of this API runs; the list's commands wait for it.</summary>
        public bool IsGrantInProgress
        {
            get { return _isGrantInProgress; }
            set
            {
                _isGrantInProgress = value;
                Notify(nameof(IsGrantInProgress));
            }
        }

        public ICommand GrantCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    IsGrantInProgress = true;
                    Task.Factory.StartNew(() => RootVM.GrandAdminConsent(this))
                        .ContinueWith(t =>
                        {
                            IsGrantInProgress = false;
                            if (t.Status == TaskStatus.RanToCompletion && t.Result)
                            {
                                Granted = true;
                                IncompleteConsent = false;
                                Notify("");
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }, () => RootVM != null && !IsGrantInProgress);
            }
        }
    }
}
