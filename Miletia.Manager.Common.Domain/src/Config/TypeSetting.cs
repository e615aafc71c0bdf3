/*
 * Kind of a setting: Trigger 0, Action 1, Condition 2.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    public enum TypeSetting
    {
        Trigger = 0,
        Action = 1,
        Condition = 2
    }
}
