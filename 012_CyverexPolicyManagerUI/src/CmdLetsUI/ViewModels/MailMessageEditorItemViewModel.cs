/*
 * Bindable fields of one mail message entry. Every setter stores the new value and raises a change
 * notification, without first checking whether the value differs.
 */
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class MailMessageEditorItemViewModel : VMBase
    {
        private bool _enabled;
        private string _when;
        private string _recipient;
        private string _subject;
        private string _body;
        /// <summary>
        /// Carried alongside the entry; this class never reads it and raises no notification when
        /// it is set.
        /// </summary>
        public object NativeInstance { get; set; }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                Notify(nameof(Enabled));
            }
        }

        public string When
        {
            get => _when;
            set
            {
                _when = value;
                Notify(nameof(When));
            }
        }

        public string Recipient
        {
            get => _recipient;
            set
            {
                _recipient = value;
                Notify(nameof(Recipient));
            }
        }

        public string Subject
        {
            get => _subject;
            set
            {
                _subject = value;
                Notify(nameof(Subject));
            }
        }

        public string Body
        {
            get => _body;
            set
            {
                _body = value;
                Notify(nameof(Body));
            }
        }
    }
}
