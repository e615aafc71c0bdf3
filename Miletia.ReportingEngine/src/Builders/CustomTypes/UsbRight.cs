/*
 * Enumeration of three members: Enabled, ReadOnly and Disabled, numbered 0 to 2.
 */
namespace Miletia.ReportingEngine.Builders.CustomTypes
{
    public enum UsbRight
    {
        Enabled, ReadOnly, Disabled
    }
}
