/*
 * Runs a bound command from an AutoCompleteBox when Enter is pressed or shortly after the box
 * loses focus. The argument is the selected suggestion, or else the typed text wrapped in an
 * SMSContact. LostFocus does not run the command itself; it enables a 1 ms DispatcherTimer, and
 * the timer's tick runs it on a later dispatcher pass. After each successful run the box's text
 * and selection are cleared, so nothing is left for a later tick to send again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Midanix.Plus.Models.SMS;
using CommonServiceLocator;
using System.Windows.Interactivity;

namespace Midanix.Plus.Views.Behaviors
{
    public class AutoCompleteBoxEnterOrSelectedBehavior : Behavior<AutoCompleteBox>
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command",
            typeof(ICommand), typeof(AutoCompleteBoxEnterOrSelectedBehavior), new PropertyMetadata(null));

        /// <summary>
        /// One-shot timer: each tick turns it off, and only LostFocus turns it back on.
        /// </summary>
        private DispatcherTimer delayLostFocusEventTimer;

        public AutoCompleteBoxEnterOrSelectedBehavior()
        {
            delayLostFocusEventTimer = new DispatcherTimer();
            delayLostFocusEventTimer.Interval = TimeSpan.FromMilliseconds(1);
            delayLostFocusEventTimer.Tick += Timer_Tick;
            // The timer starts enabled, so one tick also fires soon after construction; it runs
            // the command only if the box already has a selection or text by then.
            delayLostFocusEventTimer.IsEnabled = true;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The timer disables itself before executing, so each LostFocus produces at most one
            // run.
            var dt = sender as DispatcherTimer;
            if (dt != null)
            {
                dt.IsEnabled = false;
                var parameter = CommandParameter;
                if (parameter != null)
                {
                    OnExecute(parameter);
                }
            }
        }

        /// <summary>
        /// The selected item takes priority over the text; for example, typing "555" with no
        /// selection yields an SMSContact whose PhoneNumber is "555", and empty text with no
        /// selection yields null.
        /// </summary>
        private object CommandParameter
        {
            get
            {
                if (AssociatedObject == null)
                {
                    return null;
                }

                if (AssociatedObject.SelectedItem != null)
                {
                    return AssociatedObject.SelectedItem;
                }
                else if (!string.IsNullOrEmpty(AssociatedObject.Text))
                {
                    return new SMSContact
                    {
                        PhoneNumber = AssociatedObject.Text
                    };
                }

                return null;
            }
        }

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
                AssociatedObject.LostFocus += OnLostFocus;
            }
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Repeated focus losses while a tick is pending add no extra runs.
            if (!delayLostFocusEventTimer.IsEnabled)
            {
                delayLostFocusEventTimer.IsEnabled = true;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var parameter = CommandParameter;
                if (parameter != null)
                {
                    // Enter is marked handled only when there is something to send; otherwise the
                    // box processes the key as usual.
                    e.Handled = true;
                    OnExecute(parameter);
                }              
            }
        }

        private void OnExecute(object parameter)
        {
            if (Command == null)
            {
                return;
            }

            // The Text and SelectedItem reset happens only when the command was allowed to run, so
            // a refused entry stays in the box.
            if (Command.CanExecute(parameter))
            {
                if (AssociatedObject != null)
                {
                    Command.Execute(parameter);

                    // Clearing both makes CommandParameter return null, so a later timer tick does
                    // not resend the same entry.
                    AssociatedObject.Text = null;
                    AssociatedObject.SelectedItem = null;
                }
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
            {
                AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
                AssociatedObject.LostFocus -= OnLostFocus;
            }
        }
    }
}
