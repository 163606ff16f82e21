/*
 * Scrolls a ListBox so that its selected item is visible each time the selection changes. The
 * SelectionChanged handler is hooked up when the behavior is attached and removed when it is
 * detached.
 */
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace Midanix.Plus.Views.Behaviors
{
    public class AutoScrollIntoSelectedItemBehaviors : Behavior<ListBox>
    {

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
            {
                AssociatedObject.SelectionChanged += ListBox_SelectionChanged;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
            {
                AssociatedObject.SelectionChanged -= ListBox_SelectionChanged;
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The sender is the list itself, so the behavior reads the selection from it instead
            // of from the event arguments.
            var lb = sender as ListBox;
            if (lb == null)
            {
                return;
            }
            lb.ScrollIntoView(lb.SelectedItem);
        }
    }
}
