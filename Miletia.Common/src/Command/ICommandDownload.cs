using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    /// <summary>
    /// Command downloading a file to the agent.
    /// </summary>
    public interface ICommandDownload<out T> : ICommandTransfer<T> where T : IModelTransfer
    {
    }
}
