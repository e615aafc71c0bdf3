namespace Miletia.Common.Enum
{
    /// <summary>
    /// Access a role grants on a preference target.
    /// </summary>
    public enum Authorization
    {
        ReadWrite
    }
}
