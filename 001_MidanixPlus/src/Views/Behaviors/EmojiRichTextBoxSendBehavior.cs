/*
 * Runs a bound command when Return is pressed in an EmojiRichTextBox, in place of the key's normal
 * effect. Attaching and detaching add and remove the PreviewKeyDown handler.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using Midanix.Plus.Views.CustomControls.EmojiTextBox;

namespace Midanix.Plus.Views.Behaviors
{
    public class EmojiRichTextBoxSendBehavior : Behavior<EmojiRichTextBox>
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(EmojiRichTextBoxSendBehavior), new PropertyMetadata(null));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
            {
                AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifier keys are not checked, so Shift plus Return also matches.
            if (e.Key == Key.Return)
            {
                // The event is marked handled before the command checks. This keeps Return from
                // reaching the box even when the command is null or cannot run.
                e.Handled = true;
                if (Command == null)
                    return;
                // Both CanExecute and Execute receive a null parameter.
                if (Command.CanExecute(null))
                {
                    Command.Execute(null);
                }
            }
        }

        /// <summary>
        /// Removing the handler stops a detached behavior from acting on the box's keys.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
            {
                AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
            }
        }
    }
}
