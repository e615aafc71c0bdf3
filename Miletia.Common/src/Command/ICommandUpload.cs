using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    /// <summary>
    /// Command uploading a file from the agent.
    /// </summary>
    public interface ICommandUpload<out T> : ICommandTransfer<T> where T : IModelUpload
    {
    }
}
