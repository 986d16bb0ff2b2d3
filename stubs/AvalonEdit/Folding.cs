// Stand-in for AvalonEdit (not served here): code folding. The foldings are computed from the document's text (XML
// elements spanning more than one line, as AvalonEdit's XmlFoldingStrategy does) and kept by the FoldingManager of
// the text area; no fold markers are drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// A folding to be created: the text from StartOffset to EndOffset, shown as Name when folded.
    /// </summary>
    public class NewFolding
    {
        public NewFolding(int start, int end)
        {
            if (start > end)
                throw new ArgumentException("'start' must be less than 'end'");
            StartOffset = start;
            EndOffset = end;
        }

        public int StartOffset { get; }

        public int EndOffset { get; }

        public string Name { get; set; }

        public bool DefaultClosed { get; set; }
    }

    /// <summary>
    /// A folding of the document, as the manager keeps it.
    /// </summary>
    public sealed class FoldingSection
    {
        internal FoldingSection(int startOffset, int endOffset, string title, bool isFolded)
        {
            StartOffset = startOffset;
            EndOffset = endOffset;
            Title = title;
            IsFolded = isFolded;
        }

        public int StartOffset { get; }

        public int EndOffset { get; }

        public string Title { get; }

        public bool IsFolded { get; set; }
    }

    public sealed class FoldingManager
    {
        private readonly List<FoldingSection> _foldings = new List<FoldingSection>();

        private FoldingManager(TextArea textArea)
        {
            TextArea = textArea;
        }

        public TextArea TextArea { get; private set; }

        public IEnumerable<FoldingSection> AllFoldings
        {
            get { return _foldings; }
        }

        public static FoldingManager Install(TextArea textArea)
        {
            if (textArea == null)
                throw new ArgumentNullException(nameof(textArea));
            return new FoldingManager(textArea);
        }

        public static void Uninstall(FoldingManager manager)
        {
            if (manager == null)
                throw new ArgumentNullException(nameof(manager));
            manager._foldings.Clear();
            manager.TextArea = null;
        }

        /// <summary>
        /// Replaces the foldings with the new ones (sorted by start offset); a section that stands again at the same
        /// place keeps its folded state. Past firstErrorOffset (where the text could no longer be read; -1 for none)
        /// the old foldings stay, since the new ones there are not known.
        /// </summary>
        public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
        {
            if (newFoldings == null)
                throw new ArgumentNullException(nameof(newFoldings));
            var old = _foldings.ToList();
            _foldings.Clear();
            foreach (var folding in newFoldings.OrderBy(f => f.StartOffset))
            {
                var same = old.FirstOrDefault(f => f.StartOffset == folding.StartOffset && f.EndOffset == folding.EndOffset);
                _foldings.Add(new FoldingSection(folding.StartOffset, folding.EndOffset, folding.Name ?? "...",
                    same != null ? same.IsFolded : folding.DefaultClosed));
            }
            if (firstErrorOffset >= 0)
                _foldings.AddRange(old.Where(f => f.StartOffset >= firstErrorOffset));
        }
    }

    public abstract class AbstractFoldingStrategy
    {
        public void UpdateFoldings(FoldingManager manager, TextDocument document)
        {
            int firstErrorOffset;
            var foldings = CreateNewFoldings(document, out firstErrorOffset);
            manager.UpdateFoldings(foldings, firstErrorOffset);
        }

        public abstract IEnumerable<NewFolding> CreateNewFoldings(TextDocument document, out int firstErrorOffset);
    }

    /// <summary>
    /// Folds each XML element, comment and CDATA section that spans more than one line; the folded element shows as
    /// its start tag. Where the text stops being well-formed XML, firstErrorOffset is that place.
    /// </summary>
    public class XmlFoldingStrategy : AbstractFoldingStrategy
    {
        public bool ShowAttributesWhenFolded { get; set; }

        public override IEnumerable<NewFolding> CreateNewFoldings(TextDocument document, out int firstErrorOffset)
        {
            var text = document.Text ?? string.Empty;
            var lineStarts = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
                if (text[i] == '\n')
                    lineStarts.Add(i + 1);

            var foldings = new List<NewFolding>();
            var open = new Stack<Tuple<int, string>>();
            firstErrorOffset = -1;
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            var reader = XmlReader.Create(new StringReader(text), settings);
            var info = (IXmlLineInfo)reader;
            try
            {
                while (reader.Read())
                {
                    // The reader's position is that of the node's name (after "<", "<!--" or "<![CDATA[").
                    var offset = OffsetOf(lineStarts, info.LineNumber, info.LinePosition);
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.IsEmptyElement)
                            {
                                var end = text.IndexOf("/>", offset, StringComparison.Ordinal);
                                if (end >= 0)
                                    Add(foldings, lineStarts, offset - 1, end + 2, StartTag(reader));
                            }
                            else
                                open.Push(Tuple.Create(offset - 1, StartTag(reader)));
                            break;
                        case XmlNodeType.EndElement:
                            var start = open.Pop();
                            var close = text.IndexOf('>', offset);
                            Add(foldings, lineStarts, start.Item1, close + 1, start.Item2);
                            break;
                        case XmlNodeType.Comment:
                            Add(foldings, lineStarts, offset - 4, offset + reader.Value.Length + 3, "<!--" + FirstLine(reader.Value) + "-->");
                            break;
                        case XmlNodeType.CDATA:
                            Add(foldings, lineStarts, offset - 9, offset + reader.Value.Length + 3, "<![CDATA[...]]>");
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                firstErrorOffset = Math.Min(OffsetOf(lineStarts, ex.LineNumber, ex.LinePosition), text.Length);
            }
            return foldings.OrderBy(f => f.StartOffset);
        }

        private string StartTag(XmlReader reader)
        {
            if (!ShowAttributesWhenFolded || !reader.HasAttributes)
                return "<" + reader.Name + ">";
            var parts = new List<string>();
            for (var i = 0; i < reader.AttributeCount; i++)
            {
                reader.MoveToAttribute(i);
                parts.Add(reader.Name + "=\"" + reader.Value + "\"");
            }
            reader.MoveToElement();
            return "<" + reader.Name + " " + string.Join(" ", parts) + ">";
        }

        private static string FirstLine(string value)
        {
            var trimmed = value.Trim();
            var eol = trimmed.IndexOfAny(new[] { '\r', '\n' });
            return eol < 0 ? trimmed : trimmed.Substring(0, eol);
        }

        private static int OffsetOf(List<int> lineStarts, int line, int position)
        {
            if (line < 1)
                return 0;
            return lineStarts[Math.Min(line, lineStarts.Count) - 1] + Math.Max(position, 1) - 1;
        }

        /// <summary>
        /// Only what spans more than one line is worth folding.
        /// </summary>
        private static void Add(List<NewFolding> foldings, List<int> lineStarts, int start, int end, string name)
        {
            if (start < 0 || end <= start)
                return;
            var startLine = lineStarts.BinarySearch(start);
            var endLine = lineStarts.BinarySearch(end);
            if ((startLine < 0 ? ~startLine : startLine + 1) != (endLine < 0 ? ~endLine : endLine + 1))
                foldings.Add(new NewFolding(start, end) { Name = name });
        }
    }
}
