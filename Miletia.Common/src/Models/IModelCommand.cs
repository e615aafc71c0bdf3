namespace Miletia.Common.Models
{
    /// <summary>
    /// Model carried by a command and returned by its adapter.
    /// </summary>
    public interface IModelCommand : IModel
    {
    }
}
