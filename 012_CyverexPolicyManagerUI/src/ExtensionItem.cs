using System.Collections.Generic;
using System.Text;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// An extension's definition file under the Extensions node: its text (shown in the editor pane, which writes
    /// each edit back to TextDoc), the version and description of the installed extension and its commands.
    /// </summary>
    public class ExtensionItem : LeftTreeItem
    {
        private readonly ExtensionsContrainer _parentSettingContrainer;
        private string _textDoc;

        public ExtensionItem(ExtensionsContrainer parentSettingContrainer, string fileName, string extensionName, string content, string version, string descr, List<PoShCommand> commands)
        {
            _parentSettingContrainer = parentSettingContrainer;
            ParentVM = parentSettingContrainer.ParentVM;
            FileName = fileName;
            ItemName = extensionName;
            Version = version;
            ItemDescription = descr;
            Commands = commands ?? new List<PoShCommand>();
            _textDoc = content ?? string.Empty;
        }

        public string ExtId { get; set; }

        public string FileName { get; private set; }

        public string Version { get; private set; }

        public List<PoShCommand> Commands { get; private set; }

        /// <summary>The definition's text as the editor holds it.</summary>
        public string TextDoc
        {
            get { return _textDoc; }
            set
            {
                _textDoc = value ?? string.Empty;
                Notify(nameof(TextDoc));
            }
        }

        public override string GetIconName()
        {
            return "Extension";
        }

        public override string GetLocationPath()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append(_parentSettingContrainer.GetLocationPath());
            strBuilder.Append(" > ");
            strBuilder.Append(ItemName);
            return strBuilder.ToString();
        }
    }
}
