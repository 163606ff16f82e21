/*
 * User control for a page header. It exposes title, detail and disconnected-info text, two slots
 * for arbitrary content, a back-button visibility switch, and a back command with its parameter,
 * all as dependency properties that pages can set in XAML or by binding. A click on the back
 * button raises the bubbling Back routed event from the header, which the page or any ancestor can
 * handle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Midanix.Plus.Views.UserControls
{
    /// <summary>
    /// Header.xaml 的交互逻辑
    /// </summary>
    public partial class Header : UserControl
    {
        /// <summary>
        /// Every property registered here is owned by Header and defaults to null, except
        /// BackButtonVisibility.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof (string), typeof (Header), new PropertyMetadata(default(string)));

        public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(
            "Detail", typeof (string), typeof (Header), new PropertyMetadata(default(string)));
        public static readonly DependencyProperty DisconnectedInfoProperty = DependencyProperty.Register(
            "DisconnectedInfo", typeof(string), typeof(Header), new PropertyMetadata(default(string)));

        /// <summary>
        /// Typed as object, so the slot can take any value, either an element or plain data.
        /// </summary>
        public static readonly DependencyProperty ExtendPanelProperty = DependencyProperty.Register(
            "ExtendPanel", typeof (object), typeof (Header), new PropertyMetadata(default(object)));

        public static readonly DependencyProperty ImagePanelProperty = DependencyProperty.Register(
    "ImagePanel", typeof(object), typeof(Header), new PropertyMetadata(default(object)));

        /// <summary>
        /// Defaults to Collapsed, so a page has to set it to Visible explicitly.
        /// </summary>
        public static readonly DependencyProperty BackButtonVisibilityProperty = DependencyProperty.Register(
            "BackButtonVisibility", typeof (Visibility), typeof (Header), new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Bubble routing lets the event travel up from the header to the page and its other
        /// ancestors, so a page can handle it with a handler named in its own markup.
        /// </summary>
        public static readonly RoutedEvent BackEvent = EventManager.RegisterRoutedEvent("Back",
            RoutingStrategy.Bubble, typeof (EventHandler<EventArgs>), typeof (Header));

        public static readonly DependencyProperty BackCommandProperty = DependencyProperty.Register(
            "BackCommand", typeof (ICommand), typeof (Header), new PropertyMetadata(default(ICommand)));

        public static readonly DependencyProperty BackCommandParameterProperty = DependencyProperty.Register(
            "BackCommandParameter", typeof (object), typeof (Header), new PropertyMetadata(default(object)));

        public Header()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The CLR wrappers only call GetValue and SetValue. Bindings and styles go to the
        /// dependency property directly, so any logic added here would be skipped by them.
        /// </summary>
        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Detail
        {
            get { return (string) GetValue(DetailProperty); }
            set { SetValue(DetailProperty, value); }
        }
        public string DisconnectedInfo
        {
            get { return (string)GetValue(DisconnectedInfoProperty); }
            set { SetValue(DisconnectedInfoProperty, value); }
        }

        public object ExtendPanel
        {
            get { return GetValue(ExtendPanelProperty); }
            set { SetValue(ExtendPanelProperty, value); }
        }
        public object ImagePanel
        {
            get { return GetValue(ImagePanelProperty); }
            set { SetValue(ImagePanelProperty, value); }
        }

        public Visibility BackButtonVisibility
        {
            get { return (Visibility) GetValue(BackButtonVisibilityProperty); }
            set { SetValue(BackButtonVisibilityProperty, value); }
        }

        /// <summary>
        /// Wraps AddHandler and RemoveHandler so the routed event can be subscribed to like an
        /// ordinary C# event.
        /// </summary>
        public event EventHandler<EventArgs> Back
        {
            add { AddHandler(BackEvent, value); }
            remove { RemoveHandler(BackEvent, value); }
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            // Passing this as the source makes e.Source the header rather than the inner button
            // that was clicked.
            RaiseEvent(new RoutedEventArgs(BackEvent, this));
        }

        /// <summary>
        /// BackClick raises only the Back event and does not execute this command.
        /// </summary>
        public ICommand BackCommand
        {
            get { return (ICommand) GetValue(BackCommandProperty); }
            set { SetValue(BackCommandProperty, value); }
        }

        public object BackCommandParameter
        {
            get { return GetValue(BackCommandParameterProperty); }
            set { SetValue(BackCommandParameterProperty, value); }
        }
    }
}
