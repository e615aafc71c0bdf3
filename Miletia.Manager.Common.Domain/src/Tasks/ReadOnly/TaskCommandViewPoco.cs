using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Tasks.ReadOnly
{
    /// <summary>
    /// Aggregate class to get detail on the command
    /// </summary>
    public class TaskCommandViewPoco : Entity
    {
        /// <summary>
        /// Read-only copy of a command's type name and payload.
        /// </summary>
        public virtual string CommandType { get; set; }
        public virtual ICommand<IModelCommand> BinaryCommand { get; set; }
    }
}
