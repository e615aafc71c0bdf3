namespace Miletia.Common.Models
{
    /// <summary>
    /// Transfer from the agent to a target path.
    /// </summary>
    public interface IModelUpload : IModelTransfer
    {
    }
}
