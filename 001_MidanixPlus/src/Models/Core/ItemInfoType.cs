/*
 * Item kinds numbered from 1, so the value 0 matches no member.
 */
namespace Midanix.Plus.Models.Core
{
    public enum ItemInfoType
    {
        File = 1,
        Directory = 2,
        AutoSync = 3,
    }
}
