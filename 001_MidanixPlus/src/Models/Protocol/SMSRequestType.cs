/*
 * SMS request kinds numbered from 0, covering pulls, read marks, deletes, counts, sending and
 * dialog updates.
 */
namespace Midanix.Plus.Models.Protocol
{
    public enum SMSRequestType
    {
        PullDialog,
        PullMessage,
        PullContact,
        MarkMsgAlreadyRead,
        DeleteMessage,
        MessageTotalCount,
        ReceiveNewMessage,
        SendNewMessage,
        StartSMS,
        DeleteDialog,
        UpdateDialog,
    }
}
