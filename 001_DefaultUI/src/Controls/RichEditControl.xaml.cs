namespace DefaultUI.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using renvevio.shaim;
    using renvevio.shaim.Utils;

    /// <summary>
    /// The message input of a conversation (and of the status message editor): a rich text editor
    /// with a formatting toolbar, read and written as HTML.  Enter sends where someone listens.
    /// </summary>
    public partial class RichEditControl : UserControl, IShaimInputControl
    {
        public RichEditControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised when the user presses Enter to send what they wrote.
        /// </summary>
        public event AnonInvoker SendMessage;

        public RichTextBox Editor
        {
            get { return UserInput; }
        }

        public string HtmlText
        {
            get
            {
                return UserInput.GenerateHTML();
            }

            set
            {
                // Clear first so the setter replaces the content, since AppendHTML adds a
                // paragraph after what is there. Null is written as nothing.
                Clear();
                UserInput.AppendHTML(value ?? "", "");
            }
        }

        public bool IsSpellCheckEnabled
        {
            get { return UserInput.SpellCheck.IsEnabled; }
            set { UserInput.SpellCheck.IsEnabled = value; }
        }

        public bool ShowFormattingToolbar
        {
            get { return FormattingToolbar.Visibility == Visibility.Visible; }
            set { FormattingToolbar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public void Clear()
        {
            UserInput.Document.Blocks.Clear();
        }

        /// <summary>
        /// Puts an element (what an HTML insertion dialog renders an item to) at the caret.
        /// </summary>
        public void InsertElement(object item)
        {
            System.Windows.UIElement element = item as System.Windows.UIElement;
            if (element != null)
            {
                // This constructor inserts the container at the given position itself, so the new
                // object needs no further use.
                new InlineUIContainer(element, UserInput.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
            }
        }

        private void UserInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a bare Enter sends. With a modifier, or with no subscriber, Enter reaches the
            // editor as a line break; Handled stops that break after sending.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && SendMessage != null)
            {
                e.Handled = true;
                SendMessage();
            }
        }
    }
}
