/*
 * Four-digit entry control built from four text boxes. Typing in a box moves focus forward, and
 * Backspace in an empty box moves it back. When the boxes together hold four characters, their
 * concatenation is written to the Text dependency property. Setting Text from outside goes the
 * other way, spreading its first four characters over the boxes, one each.
 */
using Midanix.Plus.Views.CustomControls.NumberTextBox;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Midanix.Plus.Views.UserControls
{
    /// <summary>
    /// PinNumber.xaml 的交互逻辑
    /// </summary>
    public partial class PinNumber : UserControl
    {
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            "IsReadOnly", typeof(bool), typeof(PinNumber), new PropertyMetadata(false));

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public PinNumber()
        {
            InitializeComponent();
            Loaded += PinNumber_Loaded;

            // All four boxes share one handler, which both advances focus and rebuilds Text.
            First.TextChanged += new TextChangedEventHandler(UITextChanged);
            Second.TextChanged += new TextChangedEventHandler(UITextChanged);
            Third.TextChanged += new TextChangedEventHandler(UITextChanged);
            Fourth.TextChanged += new TextChangedEventHandler(UITextChanged);
        }

        private void UITextChanged(object sender, TextChangedEventArgs e)
        {
            

            if (sender != null)
            {
                var tb = sender as TextBox;
                if (tb != null)
                {
                    // Focus moves on only from the box being typed in; Text set from outside
                    // leaves focus where it is.
                    if (!string.IsNullOrEmpty(tb.Text) && sender!=Fourth && tb.IsKeyboardFocused)
                    {
                        (Keyboard.FocusedElement as UIElement)
                            ?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    }
                }
            }

            var textcontent = First.Text + Second.Text + Third.Text + Fourth.Text;
            // Text is updated only at exactly four characters. For example, "1", "2", "3" and an
            // empty box give three characters and leave Text as it was, so clearing a box does not
            // clear Text.
            if(textcontent?.Length == 4)
            {
                Text = textcontent;
            }

        }

        private void PinNumber_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus starts in the first box each time the control is loaded.
            First.Focus();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Runs in the tunneling preview phase, before the focused text box handles the key
            // itself.
            base.OnPreviewKeyDown(e);

            if (e.Key == Key.Back)
            {
                var tb = Keyboard.FocusedElement as TextBox;
                // The first box is skipped because there is no earlier box to go back to. A
                // non-empty box keeps focus, so Backspace deletes its character.
                if (tb != null && tb != First && string.IsNullOrEmpty(tb.Text))
                {
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                }
            }
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(PinNumber), new PropertyMetadata(default(string), OnTextChanged));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as PinNumber;
            var newValue = e.NewValue as string;
            if (control != null)
            {
                // A null Text counts as length zero. For "12", the first two boxes get "1" and "2"
                // and the last two are set to null; characters past the fourth are ignored.
                var length = newValue?.Length ?? 0;
                control.First.Text = length > 0 ? newValue?.Substring(0, 1) : null;
                control.Second.Text = length > 1 ? newValue?.Substring(1, 1) : null;
                control.Third.Text = length > 2 ? newValue?.Substring(2, 1) : null;
                control.Fourth.Text = length > 3 ? newValue?.Substring(3, 1) : null;
                // An empty or null Text clears all the boxes and returns focus to the first, so
                // entry can start again.
                if (length == 0)
                {
                    control.First.Focus();
                }
            }
        }
    }
}
