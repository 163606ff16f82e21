/*
 * Adds an attached DropFileCommand property. Setting it on an element hooks a shared Drop handler,
 * and that handler passes the dropped file paths to the command. Each drop reaching the handler is
 * marked handled.
 */
using System.Linq;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Midanix.Plus.Views.Behaviors
{
    public static class DropBehavior
    {
        /// <summary>
        /// The changed callback runs on every value change, including a change to null.
        /// </summary>
        private static readonly DependencyProperty DropFileCommandProperty = DependencyProperty.RegisterAttached(
            "DropFileCommand",
            typeof(ICommand),
            typeof(DropBehavior),
            new PropertyMetadata(DropFileCommandPropertyChangedCallBack));

        /// <summary>
        /// The setter is an extension method and is the only public way to assign the command.
        /// </summary>
        public static void SetDropFileCommand(this UIElement element, ICommand command)
        {
            element.SetValue(DropFileCommandProperty, command);
        }

        private static ICommand GetDropFileCommand(UIElement element)
        {
            return (ICommand)element.GetValue(DropFileCommandProperty);
        }

        private static void DropFileCommandPropertyChangedCallBack(
            DependencyObject inDependencyObject, DependencyPropertyChangedEventArgs inEventArgs)
        {
            // Objects that are not UIElements are ignored and get no handler.
            var element = inDependencyObject as UIElement;
            if (element == null) { return; }

            // Taken off first, so a command set again leaves one handler on the element.
            element.Drop -= OnDrop;
            // OnDrop is one static delegate instance, which lets the removal match it. Clearing
            // the command to null leaves the handler attached.
            element.Drop += OnDrop;
        }

        /// <summary>
        /// The command is read from the sender at drop time, so the latest value set on that
        /// element is used.
        /// </summary>
        private static readonly DragEventHandler OnDrop = (sender, args) =>
            {
                var element = (UIElement)sender;
                // FileDrop data comes as a string array. Any other data gives null through the as
                // cast.
                var filePaths =
                    args.Data.GetData(DataFormats.FileDrop) as IEnumerable<string>;
                if (filePaths != null && filePaths.Any())
                {
                    // The command receives the path sequence itself as its parameter. A null
                    // command runs nothing.
                    GetDropFileCommand(element)?.Execute(filePaths);
                }
                // The drop is marked handled even when it held no files or the command is null.
                args.Handled = true;
            };
    }
}
