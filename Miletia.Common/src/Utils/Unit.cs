namespace Miletia.Common.Utils
{
    /// <summary>
    /// Size units, numbered from 1 by power of 1024.
    /// </summary>
    public enum Unit
    {
        B = 1,
        KB = 2,
        MB = 3,
        GB = 4,
        TB = 5,
        PB = 6
    }
}
