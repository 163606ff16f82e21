/*
 * Protocol message codes held in one byte. Explicit values open each group, and members after one
 * count up by one from it, so FileData is 33, Resume 39, BrowseItemsResult 51 and
 * PasswordCheckError 100.
 */
namespace Midanix.Plus.Models.Protocol
{
    public enum MessageType : byte
    {
        Ignore,
        Connect,
        Cancel,
        Disconnect,
        Accept,
        Reject,
        Unpair      = 15,
        FileList    = 32,
        FileData,
        FolderData,
        CancelTransfer,
        TransferError,
        TransferComplete,
        ResumeList,
        Resume,
        BrowseCount = 48,
        BrowseCountResult,
        BrowseItems,
        BrowseItemsResult,
        Pull,
        Thumbnail,
        AutoSync,
        PhoneInfo,
        Notification,
        SMSRequest  = 64,
        SMSResponse,
        SMSImage,
        Remove      = 80,
        PasswordCheckRequire = 96,
        PasswordCheckCancel,
        PasswordCheckContent,
        PasswordCheckOK,
        PasswordCheckError,
        Error       = 112,
        Broadcast   = 127,
    }
}
