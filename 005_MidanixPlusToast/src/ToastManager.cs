/*
 * Builds Windows toast notifications from info objects and shows them under the application id
 * given at construction. Each public Show method turns its info into toast XML through a matching
 * private builder, wraps that in a ToastNotification and hands it to a notifier created for AppId
 * on that call. The SMS variant adds a read button and a dismiss button. It also subscribes to
 * activation, so a click on the toast body or on the read button calls back into the same info
 * object.
 */
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Midanix.Plus.Foundation.Notification;
using NotificationsExtensions;
using NotificationsExtensions.Toasts;
using Midanix.Plus.Foundation.Util;

namespace Midanix.Plus.Toast
{
    public class ToastManager : INotifiable
    {
        public ToastManager(string appid)
        {
            // The id is passed through Conditions.CheckString before it is stored, and AppId has
            // no setter, so it stays fixed for the manager's lifetime.
            AppId = Conditions.CheckString(appid);
        }
        public string AppId { get; }


        public void ShowSimple(SimpleToastInfo info)
        {
            var content = GetSimpleToastContent(info);
            var toast = new ToastNotification(content);

            // A notifier is created on every call; if none comes back, the null-conditional call
            // skips Show and the toast is not displayed.
            var notifier = ToastNotificationManager.CreateToastNotifier(AppId);
            notifier?.Show(toast);
        }

        public void ShowSms(SmsToastInfo info)
        {
            var content = GetSmsToastContent(info);
            var toast = new ToastNotification(content);
            // The handler captures info, so the callbacks run on the same object whose arguments
            // were written into the toast.
            toast.Activated += (sender, args) =>
            {
                var arg = (ToastActivatedEventArgs)args;
                if (arg != null && arg.Arguments != null)
                {
                    // The two checks are independent: if LaunchArgument and ReadArgument hold the
                    // same string, one activation runs both Activated and ReadAction.
                    if (arg.Arguments.Equals(info.LaunchArgument))
                        info.Activated();
                    if (arg.Arguments.Equals(info.ReadArgument))
                        info.ReadAction();
                }
            };
            var notifier = ToastNotificationManager.CreateToastNotifier(AppId);
            notifier?.Show(toast);
        }


        private XmlDocument GetSimpleToastContent(SimpleToastInfo info)
        {
            var xml = new XmlDocument();
            var content = new ToastContent
            {
                Visual = new ToastVisual
                {
                    BindingGeneric = new ToastBindingGeneric
                    {
                        AppLogoOverride = new ToastGenericAppLogo
                        {
                            Source = info.LogoSource,
                            HintCrop = ToastGenericAppLogoCrop.Circle
                        },
                        Children =
                        {
                            new AdaptiveText
                            {
                                Text = info.Title,
                            },
                            new AdaptiveText
                            {
                                Text = info.Text
                            }
                        }
                    }
                }
            };
            // GetContent serializes the builder objects to toast XML, which LoadXml parses into
            // the Windows XmlDocument that ToastNotification takes.
            xml.LoadXml(content.GetContent());

            return xml;
        }

        private XmlDocument GetSmsToastContent(SmsToastInfo info)
        {
            var xml = new XmlDocument();
            var content = new ToastContent()
            {
                Launch = info.LaunchArgument,
                Visual = new ToastVisual
                {
                    BindingGeneric = new ToastBindingGeneric
                    {
                        AppLogoOverride = new ToastGenericAppLogo
                        {
                            Source = info.LogoSource,
                            HintCrop = ToastGenericAppLogoCrop.Circle
                        },
                        Children =
                        {
                            new AdaptiveText
                            {
                                Text = info.Title,
                            },
                            new AdaptiveText
                            {
                                Text = info.Text
                            }
                        }
                    }
                },
                Actions = new ToastActionsCustom
                {
                    Buttons =
                    {
                        new ToastButton(info.ReadButtonText, info.ReadArgument),
                        new ToastButtonDismiss(info.LaterButtonText),
                    }
                }
            };
            xml.LoadXml(content.GetContent());
            return xml;
        }

    }
}
