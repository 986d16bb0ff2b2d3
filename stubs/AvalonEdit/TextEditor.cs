// Stand-in for AvalonEdit (not served here): a plain text editor control holding its text in a TextDocument; no
// syntax colouring, folding or search panel is drawn.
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
                OnTextChanged(EventArgs.Empty);
            }
        }

        public string Text
        {
            get { return TextArea.Document.Text; }
            set
            {
                TextArea.Document.Text = value ?? string.Empty;
                OnTextChanged(EventArgs.Empty);
            }
        }

        public TextArea TextArea { get; }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }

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

namespace ICSharpCode.AvalonEdit.Folding
{
    public sealed class FoldingManager
    {
        private FoldingManager()
        {
        }

        public static FoldingManager Install(TextArea textArea)
        {
            return new FoldingManager();
        }

        public static void Uninstall(FoldingManager manager)
        {
        }
    }

    public class XmlFoldingStrategy
    {
        public void UpdateFoldings(FoldingManager manager, TextDocument document)
        {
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
