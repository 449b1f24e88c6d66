// Stands in for MdXaml's MarkdownScrollViewer (MdXaml is not served here): it shows the Markdown
// text as plain wrapped text instead of rendering it.
using System.Windows;
using System.Windows.Controls;

namespace MdXaml
{
    public class MarkdownScrollViewer : ScrollViewer
    {
        public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(
            nameof(Markdown), typeof(string), typeof(MarkdownScrollViewer),
            new PropertyMetadata(null, (d, e) => ((MarkdownScrollViewer)d).Content =
                new TextBlock { Text = (string)e.NewValue, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) }));

        public string Markdown
        {
            get { return (string)GetValue(MarkdownProperty); }
            set { SetValue(MarkdownProperty, value); }
        }
    }
}
