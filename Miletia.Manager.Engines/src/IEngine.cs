namespace Miletia
{
    /// <summary>
    /// A server engine the web manager creates at start and hands out through GetEngine&lt;T&gt;().
    /// </summary>
    public interface IEngine
    {
    }
}
