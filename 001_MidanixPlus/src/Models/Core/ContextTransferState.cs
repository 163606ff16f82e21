namespace Midanix.Plus.Models.Core
{
    /// <summary>
    /// The state of the CoreContext Transfer.
    /// </summary>
    public enum ContextTransferState
    {
        Idle,
        Transfering,
        Error,
        Complete,
        Connected,
    }
}
