/*
 * Delegate type that takes an object and a CultureInfo and returns an object.
 */
using System.Globalization;

namespace Miletia.ReportingEngine
{
    public delegate object TypeFormatter(object data, CultureInfo cultureInfo);
}
