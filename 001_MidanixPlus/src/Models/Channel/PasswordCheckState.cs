/*
 * Password check states, numbered from Idle at 0 to VerifyFail at 5.
 */
namespace Midanix.Plus.Models.Channel
{
    public enum PasswordCheckState
    {
        Idle,
        StartPwdCheck,
        PwdRequired,
        CancelPwdCheck,
        VerifyOK,
        VerifyFail
    }
}
