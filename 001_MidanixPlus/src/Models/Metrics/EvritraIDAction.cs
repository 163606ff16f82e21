/*
 * Metrics enum whose only action is SignIn.
 */
namespace Midanix.Plus.Models.Metrics
{
    public enum EvritraIDAction
    {
        SignIn,
    }
}
