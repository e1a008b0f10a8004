// Stand-in for AvalonEdit's TextEditor (AvalonEdit is not served here). It is not the real editor:
// a read-only text box that shows the document's text, selects, moves the caret and scrolls to a
// line, with only the members WinTON's preview pane uses. Highlighting is named, not drawn.
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditorOptions
    {
        public bool EnableHyperlinks { get; set; } = true;
        public bool EnableEmailHyperlinks { get; set; } = true;
    }

    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            IsInactiveSelectionHighlightEnabled = true;
            Document = new TextDocument();
        }

        public TextEditorOptions Options { get; } = new();

        /// <summary>
        /// Only stored in this stub, so nothing is coloured, unlike AvalonEdit, which highlights
        /// the text.
        /// </summary>
        public IHighlightingDefinition? SyntaxHighlighting { get; set; }

        /// <summary>
        /// Only stored in this stub; no line-number margin appears, unlike AvalonEdit, which draws
        /// one.
        /// </summary>
        public bool ShowLineNumbers { get; set; }

        private TextDocument _document = null!;

        public TextDocument Document
        {
            get => _document;
            set
            {
                if (_document != null)
                    _document.TextChanged -= Document_TextChanged;
                _document = value;
                _document.TextChanged += Document_TextChanged;
                Text = _document.Text;
            }
        }

        public int CaretOffset
        {
            get => CaretIndex;
            set => CaretIndex = value;
        }

        /// <summary>Scrolls so the 1-based line is visible.</summary>
        public new void ScrollToLine(int line) => base.ScrollToLine(Math.Clamp(line - 1, 0, Math.Max(0, LineCount - 1)));

        private void Document_TextChanged(object? sender, EventArgs e) => Text = _document.Text;
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public class DocumentLine
    {
        public int LineNumber { get; init; }
    }

    public class TextDocument
    {
        private string _text = "";

        public event EventHandler? TextChanged;

        public string Text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The line holding <paramref name="offset"/>; lines are numbered from 1.</summary>
        public DocumentLine GetLineByOffset(int offset)
        {
            // This stub clamps an out-of-range offset, unlike AvalonEdit, which throws.
            int end = Math.Clamp(offset, 0, _text.Length);
            int line = 1;
            for (int i = 0; i < end; i++)
            {
                if (_text[i] == '\n')
                    line++;
            }
            return new DocumentLine { LineNumber = line };
        }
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
        private sealed record Definition(string Name) : IHighlightingDefinition;

        private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
        {
            [".cs"] = "C#", [".js"] = "JavaScript", [".ts"] = "JavaScript", [".json"] = "Json",
            [".xml"] = "XML", [".xaml"] = "XML", [".csproj"] = "XML", [".config"] = "XML",
            [".html"] = "HTML", [".htm"] = "HTML", [".css"] = "CSS", [".md"] = "MarkDown",
            [".py"] = "Python", [".java"] = "Java", [".cpp"] = "C++", [".c"] = "C++", [".h"] = "C++",
            [".sql"] = "TSQL", [".ps1"] = "PowerShell", [".php"] = "PHP", [".vb"] = "VB",
        };

        public static HighlightingManager Instance { get; } = new();

        /// <summary>
        /// This stub builds a new name-only definition on each call, unlike AvalonEdit, which
        /// returns shared registered definitions with colouring rules.
        /// </summary>
        public IHighlightingDefinition? GetDefinitionByExtension(string extension)
            => ByExtension.TryGetValue(extension, out var name) ? new Definition(name) : null;
    }
}
