/*
 * SMS response kinds numbered from 0: lists, counts and request results.
 */
namespace Midanix.Plus.Models.Protocol
{
    enum SMSResponseType
    {
        ContactList,
        MessageList,
        DialogList,
        MessageTotalCount,
        SMSStarted,
        DialogDeleted,
        UnreadStateChanged,
        SendMsgResult,
        UpdateDialogResult,
    }
}
