using System.Web;
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Web
{
    /// <summary>
    /// What the controllers use of the web application: its application state, the public path of
    /// downloads and the queue of commands for the agents.
    /// </summary>
    public interface IApplicationWeb
    {
        HttpApplicationState Application { get; }

        string DownloadUrl { get; }

        void AddCommand(ICommand<IModelCommand> command, bool notify);
    }
}
