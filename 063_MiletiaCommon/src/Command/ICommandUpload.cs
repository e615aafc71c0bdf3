using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    /// <summary>
    /// Command uploading a file from the agent.
    /// </summary>
    public interface ICommandUpload<out T> : ICommand<T> where T : IModelUpload
    {
    }
}
