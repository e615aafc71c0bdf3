namespace Miletia.Common.Web
{
    /// <summary>
    /// Base of the data the web application shares between all users.
    /// </summary>
    public abstract class GlobalData
    {
    }
}
