using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using System.Xml.Xsl;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The execution history node: the service's latest rule runs (of one rule, when the node is given it), and
    /// the report of the selected run (its record turned into HTML with the service's report XSLT).
    /// </summary>
    public class ExecutionHistory : LeftTreeItem
    {
        private readonly RetentionPolicy _rule;
        private RunHistoryRecordWrapper _currentSelObject;

        public ExecutionHistory(ConfigWindowViewModel parentVM, RetentionPolicy rule)
        {
            ParentVM = parentVM;
            _rule = rule;
            ItemName = "Execution History";
        }

        public MTObservableCollection<RunHistoryRecordWrapper> Records { get; } = new MTObservableCollection<RunHistoryRecordWrapper>();

        public RunHistoryRecordWrapper CurrentSelObject
        {
            get { return _currentSelObject; }
            set
            {
                _currentSelObject = value;
                Notify(nameof(CurrentSelObject));
            }
        }

        /// <summary>Reads the runs from the service again.</summary>
        public override void Update()
        {
            var records = _rule != null
                ? ParentVM.CommunicationManager.GetRunHistroyRecords(_rule.BaseRule.RuleId)
                : ParentVM.CommunicationManager.GetRunHistroyRecords();
            Records.Clear();
            foreach (var record in records.OrderByDescending(r => r.StartDateUtc))
            {
                Records.Add(new RunHistoryRecordWrapper(record) { ParentVM = ParentVM });
            }
            base.Update();
        }

        public override Visibility RefreshVisibility
        {
            get { return Visibility.Visible; }
        }

        public ICommand ViewDetailsCommand
        {
            get
            {
                return new RCommand(() => CurrentSelObject?.OpenHistoryItem.Execute(null), () => CurrentSelObject != null && !IsBusy);
            }
        }

        /// <summary>The run's report: its record transformed with the service's report XSLT (empty when there is none).</summary>
        public static string GetHTML(ConfigWindowViewModel parentVM, RunHistoryRecord record)
        {
            string xslt = parentVM.CommunicationManager.GetXslt();
            if (string.IsNullOrWhiteSpace(xslt) || record == null)
            {
                return string.Empty;
            }
            var transform = new XslCompiledTransform();
            using (var xsltReader = XmlReader.Create(new StringReader(xslt), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                transform.Load(xsltReader);
            }
            var html = new StringBuilder();
            using (var input = XmlReader.Create(new StringReader(record.ToXml()), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            using (var output = new StringWriter(html))
            {
                transform.Transform(input, null, output);
            }
            return html.ToString();
        }

        public override string GetIconName()
        {
            return "History";
        }
    }
}
