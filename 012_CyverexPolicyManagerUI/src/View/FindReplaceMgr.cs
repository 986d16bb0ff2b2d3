using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The text an editor window searches and replaces in, with its selection.
    /// </summary>
    public interface IEditor
    {
        string Text { get; }
        int SelectionStart { get; }
        int SelectionLength { get; }
        void Select(int start, int length);
        void Replace(int start, int length, string text);
    }

    /// <summary>
    /// Lets the find and replace of FindReplaceMgr work on an AvalonEdit TextEditor.
    /// </summary>
    public class TextEditorAdapter : IEditor
    {
        private readonly TextEditor _editor;

        public TextEditorAdapter(TextEditor editor)
        {
            _editor = editor;
        }

        public string Text
        {
            get { return _editor.Text; }
        }

        public int SelectionStart
        {
            get { return _editor.SelectionStart; }
        }

        public int SelectionLength
        {
            get { return _editor.SelectionLength; }
        }

        public void Select(int start, int length)
        {
            _editor.Select(start, length);
        }

        public void Replace(int start, int length, string text)
        {
            _editor.Document.Replace(start, length, text);
        }
    }

    /// <summary>
    /// Find and replace for an editor window: its command bindings (Ctrl+F finds, Ctrl+H replaces, F3 finds the next
    /// match) open the find dialog over OwnerWindow, or search again for the last text. The search starts after the
    /// selection (before it when SearchUp) and wraps around the text; a match found is selected.
    /// </summary>
    public class FindReplaceMgr : Cyverex.CommonUI.VMBase
    {
        private FindReplaceDialog _dialog;
        private string _textToFind = string.Empty;

        public IEditor CurrentEditor { get; set; }

        /// <summary>
        /// Whether other open editors may be searched too; each editor window here has one editor, so only
        /// CurrentEditor is searched.
        /// </summary>
        public bool ShowSearchIn { get; set; } = true;

        public Window OwnerWindow { get; set; }

        public string TextToFind
        {
            get { return _textToFind; }
            set
            {
                _textToFind = value;
                Notify(nameof(TextToFind));
            }
        }

        public string ReplacementText { get; set; } = string.Empty;

        public bool CaseSensitive { get; set; }

        public bool WholeWord { get; set; }

        public bool UseRegEx { get; set; }

        public bool SearchUp { get; set; }

        public CommandBinding FindBinding
        {
            get { return new CommandBinding(ApplicationCommands.Find, (sender, e) => ShowDialog(false)); }
        }

        public CommandBinding ReplaceBinding
        {
            get { return new CommandBinding(ApplicationCommands.Replace, (sender, e) => ShowDialog(true)); }
        }

        public CommandBinding FindNextBinding
        {
            get { return new CommandBinding(NavigationCommands.Search, (sender, e) => FindNext()); }
        }

        /// <summary>
        /// Opens the dialog (or brings the open one forward) with the editor's selected text as the text to find.
        /// </summary>
        public void ShowDialog(bool replace)
        {
            if (CurrentEditor != null && CurrentEditor.SelectionLength > 0)
                TextToFind = CurrentEditor.Text.Substring(CurrentEditor.SelectionStart, CurrentEditor.SelectionLength);
            if (_dialog == null)
            {
                _dialog = new FindReplaceDialog { DataContext = this, Owner = OwnerWindow };
                _dialog.Closed += (sender, e) => _dialog = null;
            }
            _dialog.IsReplaceMode = replace;
            _dialog.Show();
            _dialog.Activate();
        }

        /// <summary>
        /// Selects the next match; false (and a beep) where the text holds none.
        /// </summary>
        public bool FindNext()
        {
            var match = Next();
            if (match == null)
            {
                System.Media.SystemSounds.Beep.Play();
                return false;
            }
            CurrentEditor.Select(match.Index, match.Length);
            return true;
        }

        /// <summary>
        /// Replaces the selection where it is a match, then selects the next match.
        /// </summary>
        public void Replace()
        {
            var regex = GetRegex();
            if (CurrentEditor == null || regex == null)
                return;
            var selected = CurrentEditor.Text.Substring(CurrentEditor.SelectionStart, CurrentEditor.SelectionLength);
            var match = regex.Match(selected);
            if (CurrentEditor.SelectionLength > 0 && match.Success && match.Length == selected.Length)
            {
                var replacement = UseRegEx ? match.Result(ReplacementText ?? string.Empty) : ReplacementText ?? string.Empty;
                CurrentEditor.Replace(CurrentEditor.SelectionStart, CurrentEditor.SelectionLength, replacement);
                CurrentEditor.Select(CurrentEditor.SelectionStart, replacement.Length);
            }
            FindNext();
        }

        /// <summary>
        /// Replaces every match in the text; gives their count.
        /// </summary>
        public int ReplaceAll()
        {
            var regex = GetRegex();
            if (CurrentEditor == null || regex == null)
                return 0;
            var text = CurrentEditor.Text;
            var count = regex.Matches(text).Count;
            if (count > 0)
            {
                var replaced = UseRegEx ? regex.Replace(text, ReplacementText ?? string.Empty)
                    : regex.Replace(text, m => ReplacementText ?? string.Empty);
                CurrentEditor.Replace(0, text.Length, replaced);
                CurrentEditor.Select(0, 0);
            }
            return count;
        }

        private Match Next()
        {
            var regex = GetRegex();
            if (CurrentEditor == null || regex == null)
                return null;
            var text = CurrentEditor.Text;
            if (SearchUp)
            {
                Match last = null;
                Match lastBefore = null;
                for (var m = regex.Match(text); m.Success; m = m.NextMatch())
                {
                    if (m.Length == 0)
                        continue;
                    last = m;
                    if (m.Index + m.Length <= CurrentEditor.SelectionStart)
                        lastBefore = m;
                }
                return lastBefore ?? last;
            }
            var start = Math.Min(CurrentEditor.SelectionStart + CurrentEditor.SelectionLength, text.Length);
            var next = regex.Match(text, start);
            if (!next.Success || next.Length == 0)
                next = regex.Match(text);
            return next.Success && next.Length > 0 ? next : null;
        }

        /// <summary>
        /// The pattern of the text to find: as typed where UseRegEx, else the literal text; null for none (or for a
        /// pattern that is no regular expression).
        /// </summary>
        private Regex GetRegex()
        {
            if (string.IsNullOrEmpty(TextToFind))
                return null;
            var pattern = UseRegEx ? TextToFind : Regex.Escape(TextToFind);
            if (WholeWord)
                pattern = @"\b" + pattern + @"\b";
            try
            {
                return new Regex(pattern, CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
