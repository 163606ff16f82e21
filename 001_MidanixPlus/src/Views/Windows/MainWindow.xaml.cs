/*
 * Main application window. On construction it loads its layout, subscribes to application-wide
 * MVVM Light messages, hides itself when the app was started silently, and then calls
 * NavigationHelper.Initialize. Each message handler moves onto the UI thread and either updates a
 * control or shows a modal dialog owned by this window. Where the message carries a callback, the
 * handler passes the dialog's outcome back through it. Closing is intercepted: after an optional
 * exit prompt, the close is cancelled and the window is only hidden from view and the taskbar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Midanix.Plus.Util;
using Midanix.Plus.ViewModels;
using Midanix.Plus.Views.CustomControls.MidanixWindow;
using Midanix.Plus.Views.Dialogs;
using GalaSoft.MvvmLight.Messaging;
using System.ComponentModel;
using Midanix.Plus.Models.Setting;
using GalaSoft.MvvmLight.Threading;
using Midanix.Plus.Resources.Strings;
using Midanix.Plus.Models.Core;
using CommonServiceLocator;

namespace Midanix.Plus.Views.Windows
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MidanixWindow
    {
        #region Private Fields

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Resolved through the service locator when the instance is created, before the
        /// constructor body runs, so the locator must already be configured. OnClosing reads the
        /// exit-prompt setting from it.
        /// </summary>
        Configuration configuration = ServiceLocator.Current.GetInstance<Configuration>();

        #endregion

        #region Constructors

        public MainWindow()
        {
            logger.Info("Mainwindow: mainwindow constructor start");

            this.InitializeComponent();
            // Subscriptions are made before the silent-start check, so messages are still handled
            // while the window is hidden.
            this.Register();
            // A missing App instance, or an application that is not an App, counts as not silent.
            if ((Application.Current as App)?.Options.IsSilent??false)
            {
                this.Hide();
                logger.Info("Mainwindow: mainwindow constructor, hide this window...");
            }
            NavigationHelper.Initialize();

            logger.Info("Mainwindow: mainwindow constructor end");
        }

        private void Register()
        {
            IMessenger messenger = Messenger.Default;

            // The string payload is ignored; the token alone triggers checking the home item.
            messenger.Register<string>(this, Tokens.GoHome, str =>
            {
                // CheckBeginInvokeOnUI runs the action directly when already on the UI thread and
                // otherwise queues it on the dispatcher, so senders may publish from any thread.
                DispatcherHelper.CheckBeginInvokeOnUI(() => { this.home.IsChecked = true; });
            });

            messenger.Register<string>(this, Tokens.SignInToolTipsToken, toolTip =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => { this.EvritraIDBtn.ToolTip = toolTip; });
            });

            messenger.Register<string>(this, Tokens.PermissionDenied, cause =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    new CommonMessageDialog(string.Format(Dialog.PermissionDenied, cause), null)
                    {
                        Owner = this
                    }.ShowDialog();
                });
            });

            messenger.Register<NotificationMessageAction<bool>>(this, Tokens.ConnectingRequest, message =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // ShowDialog returns a nullable bool. A dialog closed without setting
                    // DialogResult yields null, which is reported to the sender as false.
                    bool result = new ConnectingRequestDialog(message.Notification)
                    {
                        Owner = this
                    }.ShowDialog() ?? false;
                    message.Execute(result);
                });
            });

            messenger.Register<NotificationMessageAction<bool>>(this, Tokens.Disconnected, message =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // The message's Sender must be a boxed DeviceType value, otherwise this
                    // unboxing cast throws.
                    bool result = new DisconnectedDialog((Models.Core.DeviceType)message.Sender)
                    {
                        Owner = this
                    }.ShowDialog() ?? false;
                    message.Execute(result);
                });
            });

            messenger.Register<bool>(this, Tokens.DifferentVersionAccepted, newer =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // The same fixed tip is shown whatever the boolean payload is.
                    new CommonMessageDialog(DialogSupplymentaryResource.VersionCompareTip1, null)
                    {
                        Owner = this
                    }.ShowDialog();
                });
            });

            messenger.Register<NotificationMessageAction>(this, Tokens.OpenEvritraID, message =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    try
                    {
                        new EvritraIDDialog
                        {
                            Owner = this
                        }.ShowDialog();
                        // The callback runs only after the dialog closes normally. If creating or
                        // showing the dialog throws, the error is logged and the callback is
                        // skipped.
                        message.Execute();
                    }
                    catch (Exception e)
                    {
                        logger.Error("Evritra id dialog error: " + e);
                    }

                });

            });
        }

        #endregion

        #region OnClosing

        protected override void OnClosing(CancelEventArgs e)
        {
            // The exit prompt shows unless the user opted out or exits from the tray; its result is
            // not read here.
            if ((!configuration.IsNotPromptExitDialog) && !((Application.Current as App)?.IsExiting ?? false))
            {
                ExitDialog exitDialog = new ExitDialog
                {
                    Owner = this
                };
                exitDialog.ShowDialog();
            }

            // Every close is cancelled, so closing never destroys this window; it is hidden
            // instead and the instance can be shown again.
            e.Cancel = true;
            // Dropping the taskbar entry along with Hide leaves no visible trace of the window.
            this.ShowInTaskbar = false;
            this.Hide();
            
            // The base handler raises Closing, so subscribers receive arguments with Cancel
            // already set to true.
            base.OnClosing(e);
        }

        #endregion
    }
}
