/*
 * A user control that gives a host four dependency properties to set or bind: the visibility of a
 * back button, the visibility of the main content, and a command with its parameter for going
 * back. The code-behind only loads the layout and stores these values in WPF's property system. It
 * does not react when they change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Midanix.Plus.Views.UserControls
{
    /// <summary>
    /// DisconnectPage.xaml 的交互逻辑
    /// </summary>
    public partial class DisconnectPage : UserControl
    {
        #region Construtors

        public DisconnectPage()
        {
            this.InitializeComponent();
        }

        #endregion

        #region DisconnectBackButtonVisibility

        /// <summary>
        /// CLR wrapper over the registered dependency property. Bindings and styles set the
        /// registered property directly, not through this getter and setter, so logic added here
        /// would be bypassed.
        /// </summary>
        public Visibility DisconnectBackButtonVisibility
        {
            get { return (Visibility)GetValue(DisconnectBackButtonVisibilityProperty); }
            set { SetValue(DisconnectBackButtonVisibilityProperty, value); }
        }

        /// <summary>
        /// Defaults to Collapsed, so the back button stays hidden until a host sets it to Visible.
        /// </summary>
        public static readonly DependencyProperty DisconnectBackButtonVisibilityProperty =
            DependencyProperty.Register("DisconnectBackButtonVisibility", typeof(Visibility), 
            typeof(DisconnectPage), new PropertyMetadata(Visibility.Collapsed));

        #endregion

        #region ContentVisibility

        public Visibility ContentVisibility
        {
            get { return (Visibility)GetValue(ContentVisibilityProperty); }
            set { SetValue(ContentVisibilityProperty, value); }
        }

        /// <summary>
        /// Defaults to Visible, the opposite of the back button's default, so content shows unless
        /// a host hides it.
        /// </summary>
        public static readonly DependencyProperty ContentVisibilityProperty =
            DependencyProperty.Register("ContentVisibility", typeof(Visibility), 
            typeof(DisconnectPage), new PropertyMetadata(Visibility.Visible));

        #endregion

        #region DisconnectBackCommand

        public ICommand DisconnectBackCommand
        {
            get { return (ICommand)GetValue(DisconnectBackCommandProperty); }
            set { SetValue(DisconnectBackCommandProperty, value); }
        }

        /// <summary>
        /// Defaults to null until a host supplies a command.
        /// </summary>
        public static readonly DependencyProperty DisconnectBackCommandProperty =
            DependencyProperty.Register("DisconnectBackCommand", typeof(ICommand), typeof(DisconnectPage), new PropertyMetadata(null));

        #endregion

        #region DisconnectBackCommandParameter

        public object DisconnectBackCommandParameter
        {
            get { return GetValue(DisconnectBackCommandParameterProperty); }
            set { SetValue(DisconnectBackCommandParameterProperty, value); }
        }

        /// <summary>
        /// Typed as object so a value of any type can be passed to the command; defaults to null.
        /// </summary>
        public static readonly DependencyProperty DisconnectBackCommandParameterProperty =
            DependencyProperty.Register("DisconnectBackCommandParameter", typeof(object), typeof(DisconnectPage), new PropertyMetadata(null));

        #endregion
    }
}
