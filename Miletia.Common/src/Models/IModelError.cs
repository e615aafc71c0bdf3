namespace Miletia.Common.Models
{
    /// <summary>
    /// Result telling the command failed.
    /// </summary>
    public interface IModelError : IModel
    {
    }
}
