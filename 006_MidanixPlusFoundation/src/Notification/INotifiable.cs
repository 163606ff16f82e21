namespace Midanix.Plus.Foundation.Notification
{
    /// <summary>
    /// Shows the app's notices to the user.
    /// </summary>
    public interface INotifiable
    {
        void ShowSimple(SimpleToastInfo info);

        void ShowSms(SmsToastInfo info);
    }
}
