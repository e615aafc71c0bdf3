using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Miletia.Manager.Common.Domain.Tasks
{
    /// <summary>
    /// Entity to store the command to tasks
    /// </summary>
    [Serializable]
    public class CommandPoco : Entity
    {

        public virtual Guid Guid { get; set; }

        /// <summary>
        /// This is the command sent to agents. CommandType keeps its runtime type name for storage.
        /// </summary>
        public virtual ICommand<IModelCommand> BinaryCommand { get; set; }

        /// <summary>
        /// Both references are hidden from JavaScriptSerializer; leaving either visible risks a
        /// loop, since Task and Responses point back here.
        /// </summary>
        [ScriptIgnore]
        public virtual IList<CommandResponsePoco> Responses { get; set; }

        [ScriptIgnore]
        [NotReportingExportable]
        public virtual TaskPoco Task { get; set; }

        /// <summary>
        /// Gets or sets the name of the type of the command, do not exposed to client use BinaryCommand instead !
        /// </summary>
        public virtual string CommandType { get; set; }

        /// <summary>
        /// Responses starts empty, so callers can add to it at once.
        /// </summary>
        public CommandPoco()
        {
            Responses = new List<CommandResponsePoco>();
        }
    }
}
