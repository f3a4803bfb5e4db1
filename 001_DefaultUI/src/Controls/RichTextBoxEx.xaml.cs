/*
 * RichTextBox for conversation text. It appends HTML messages as paragraphs through one shared
 * HTMLConverter and can turn the document back into HTML. New messages scroll into view unless the
 * user has moved away from the bottom. Two flags track this: scrollingSelf marks scrolls the
 * control causes so the scroll handler ignores them, and userChangedScrollPosition records whether
 * the view was last left above the end. A backspace that would delete an ImageAnim switches undo
 * off during the key press, and releasing the key switches it back on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Input;
using DefaultUI;
using ReissSoftware;

namespace DefaultUI.Controls
{
    /// <summary>
    /// Interaction logic for RichTextBoxEx.xaml
    /// </summary>
    public partial class RichTextBoxEx : RichTextBox
    {
        readonly HTMLConverter converter = new HTMLConverter();
        private bool scrollingSelf = false;
        private bool userChangedScrollPosition = false;

        public RichTextBoxEx()
        {
            InitializeComponent();
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(RichTextBoxEx_IsVisibleChanged);
        }

        private void RichTextBoxEx_KeyUp(object sender, KeyEventArgs e)
        {
            // Releasing Backspace re-enables undo, undoing the switch-off KeyDown makes when the
            // key meets an ImageAnim.
            if (e.Key == Key.Back)
                IsUndoEnabled = true;
        }

        private void RichTextBoxEx_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back)
            {
                // back to the character before the caret only: an image right there turns undo off
                for (TextPointer tp = this.Selection.End; tp != null && tp != tp.DocumentStart
                    && tp.GetPointerContext(LogicalDirection.Backward) != TextPointerContext.Text;
                    tp = tp.GetNextContextPosition(LogicalDirection.Backward))
                {
                    if (tp.GetAdjacentElement(LogicalDirection.Backward) is ImageAnim)
                    {
                        this.IsUndoEnabled = false;
                        return;
                    }
                }
            }
        }

        private void RichTextBoxEx_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves into the box each time it becomes visible; hiding it does nothing.
            if ((bool)e.NewValue)
                this.Focus();
        }

        /// <summary>
        /// Appends an HTML message as a new paragraph to the Richtextbox
        /// </summary>
        public void AppendHTML(string intro, string message)
        {
            scrollingSelf = true;
            // FontSize is truncated to an int for the converter, so 12.5 becomes 12.
            System.Windows.Documents.Paragraph pr = converter.ConvertHTMLToXAML(intro, message, (int)FontSize, true);
            this.Document.Blocks.Add(pr);
            // RTB_ScrollChanged ignores scroll events raised while scrollingSelf is set, so this
            // append does not change whether the user counts as scrolled up.
            if (!userChangedScrollPosition)
                this.ScrollToEnd();
            scrollingSelf = false;
        }

        public void PastePlainText()
        {
            // Unicode text is preferred and plain text is the fallback; with neither on the
            // clipboard the selection is left unchanged.
            if (Clipboard.ContainsText(System.Windows.TextDataFormat.UnicodeText))
                this.Selection.Text = Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText);
            else if (Clipboard.ContainsText(System.Windows.TextDataFormat.Text))
                this.Selection.Text = Clipboard.GetText(System.Windows.TextDataFormat.Text);
        }

        private void RTB_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only shrinking the control scrolls to the end (for example a height going from 200
            // to 150), keeping the last lines in view; growing leaves the offset alone.
            if (e.PreviousSize.Height > e.NewSize.Height)
                this.ScrollToEnd();
        }

        private void RTB_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (scrollingSelf)
                return;

            // Being at or past the bottom counts as following along. With an extent of 1000 and a
            // viewport of 300, an offset of 700 clears the flag and an offset of 650 sets it.
            if (e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight)
                userChangedScrollPosition = false;
            else
                userChangedScrollPosition = true;
        }

        public string GenerateHTML()
        {
            // Serializes the whole document to XAML with XamlWriter and lets the converter map
            // that to HTML at the current integer font size.
            return converter.ConvertXAMLtoHTML(XamlWriter.Save(Document), (int)this.FontSize);
        }
    }
}
