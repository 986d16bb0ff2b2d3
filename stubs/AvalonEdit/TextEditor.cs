// Stand-in for AvalonEdit (not served here): a plain text editor control holding its text in a TextDocument; no
// syntax colouring, folding markers or search panel is drawn (the foldings are computed: Folding.cs).
using System;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
        public TextEditor()
        {
            TextArea = new TextArea { Document = new TextDocument() };
        }

        public event EventHandler TextChanged;

        public TextDocument Document
        {
            get { return TextArea.Document; }
            set
            {
                TextArea.Document = value ?? new TextDocument();
                Select(0, 0);
                OnTextChanged(EventArgs.Empty);
            }
        }

        public string Text
        {
            get { return TextArea.Document.Text; }
            set
            {
                TextArea.Document.Text = value ?? string.Empty;
                Select(0, 0);
                OnTextChanged(EventArgs.Empty);
            }
        }

        public TextArea TextArea { get; }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        public int SelectionStart { get; private set; }

        public int SelectionLength { get; private set; }

        public string SelectedText
        {
            get { return Text.Substring(SelectionStart, SelectionLength); }
        }

        /// <summary>
        /// Selects the text from start on, length characters long (AvalonEdit throws for a range outside the text).
        /// </summary>
        public void Select(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > Document.TextLength)
                throw new ArgumentOutOfRangeException(nameof(start), "the selection lies outside the document");
            SelectionStart = start;
            SelectionLength = length;
        }

        protected virtual void OnTextChanged(EventArgs e)
        {
            TextChanged?.Invoke(this, e);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public sealed class TextDocument
    {
        public TextDocument()
        {
        }

        public TextDocument(string initialText)
        {
            Text = initialText;
        }

        public string Text { get; set; } = string.Empty;

        public int TextLength => Text.Length;

        public void Replace(int offset, int length, string text)
        {
            if (offset < 0 || length < 0 || offset + length > TextLength)
                throw new ArgumentOutOfRangeException(nameof(offset), "the range lies outside the document");
            Text = Text.Substring(0, offset) + (text ?? string.Empty) + Text.Substring(offset + length);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Indentation
{
    public interface IIndentationStrategy
    {
    }

    public class DefaultIndentationStrategy : IIndentationStrategy
    {
    }
}

namespace ICSharpCode.AvalonEdit.Indentation.CSharp
{
    public class CSharpIndentationStrategy : ICSharpCode.AvalonEdit.Indentation.DefaultIndentationStrategy
    {
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    public sealed class TextArea : Control
    {
        public TextDocument Document { get; set; }

        public ICSharpCode.AvalonEdit.Indentation.IIndentationStrategy IndentationStrategy { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public sealed class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new HighlightingManager();

        /// <summary>
        /// No highlighting definitions are registered in the stand-in, so every name gives null (as an unknown name does).
        /// </summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            return null;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Search
{
    public sealed class SearchPanel
    {
        private SearchPanel()
        {
        }

        public static SearchPanel Install(TextArea textArea)
        {
            return new SearchPanel();
        }
    }
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        string Text { get; }
    }
}
