/*
 * Actions numbered by order: KillPrevious is 0, Start is 1 and Abort is 2.
 */
namespace Miletia.Common.Models.Common
{
    public enum UpdateAchieverAction
    {
        KillPrevious,
        Start,
        Abort
    }
}
