/*
 * Enumeration with explicit values 0 to 5, so each member's integer stays fixed if members are
 * reordered.
 */
namespace Miletia.ReportingEngine.Builders.CustomTypes
{
    public enum WriteFilter
    {
        NotAvailable = 0,
        NotInstalled = 1,
        Disabled = 2,
        EWF = 3,
        FBWF = 4,
        UWF = 5
    }
}
