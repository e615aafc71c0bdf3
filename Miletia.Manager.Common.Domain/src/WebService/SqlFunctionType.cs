/*
 * Kinds of SQL function, numbered 0 to 4 in declared order.
 */
namespace Miletia.Manager.Common.Domain.WebService
{
    public enum SqlFunctionType
    {
        Function,
        Subquery,
        StaticMethod,
        Standard,
        Device
    }
}
