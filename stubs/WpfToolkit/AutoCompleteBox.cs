// Stand-in for the WPF Toolkit's AutoCompleteBox (System.Windows.Controls.Input.Toolkit, not served here):
// a text box whose typed text filters ItemsSource through ItemFilter into a drop-down list; a click on an
// entry makes it the SelectedItem.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace System.Windows.Controls
{
    /// <summary>
    /// Tells whether an item matches the text typed so far.
    /// </summary>
    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    /// <summary>
    /// Text box with a list of suggestions taken from ItemsSource.
    /// </summary>
    public class AutoCompleteBox : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string),
            typeof(AutoCompleteBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object),
            typeof(AutoCompleteBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable),
            typeof(AutoCompleteBox), new PropertyMetadata(null));

        public static readonly DependencyProperty ItemFilterProperty = DependencyProperty.Register("ItemFilter",
            typeof(AutoCompleteFilterPredicate<object>), typeof(AutoCompleteBox), new PropertyMetadata(null));

        private readonly TextBox textBox = new TextBox();
        private readonly ListBox list = new ListBox { Focusable = false };
        private readonly Popup popup;
        private bool committing;

        public AutoCompleteBox()
        {
            textBox.SetBinding(TextBox.TextProperty, new Binding("Text") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            textBox.TextChanged += (s, e) =>
            {
                if (!committing)
                {
                    // Typing drops an earlier pick: the text no longer names it.
                    SelectedItem = null;
                    Filter();
                }
            };
            // Picked on mouse down, before the box loses focus, so the pick is in place when focus moves on.
            list.PreviewMouseLeftButtonDown += (s, e) =>
            {
                var item = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (item != null)
                {
                    Commit(item.Content);
                    e.Handled = true;
                }
            };
            popup = new Popup { Child = list, PlacementTarget = textBox, StaysOpen = false, MaxHeight = 200 };
            Content = new Grid { Children = { textBox, popup } };
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Null matches items whose text starts with the typed text, ignoring case.
        /// </summary>
        public AutoCompleteFilterPredicate<object> ItemFilter
        {
            get { return (AutoCompleteFilterPredicate<object>)GetValue(ItemFilterProperty); }
            set { SetValue(ItemFilterProperty, value); }
        }

        private void Filter()
        {
            popup.IsOpen = false;
            if (string.IsNullOrEmpty(Text) || ItemsSource == null)
            {
                return;
            }

            AutoCompleteFilterPredicate<object> filter = ItemFilter ??
                ((search, item) => item?.ToString().StartsWith(search, StringComparison.OrdinalIgnoreCase) == true);
            List<object> matches = ItemsSource.Cast<object>().Where(item => filter(Text, item)).ToList();
            list.ItemsSource = matches;
            popup.IsOpen = matches.Count > 0;
        }

        private void Commit(object item)
        {
            committing = true;
            SelectedItem = item;
            Text = item?.ToString();
            committing = false;
            popup.IsOpen = false;
            textBox.CaretIndex = textBox.Text.Length;
        }
    }
}
