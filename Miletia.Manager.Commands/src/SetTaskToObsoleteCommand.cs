using System;
using System.Runtime.InteropServices;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    /// <summary>
    /// This command should not be used and is present for compatibility reason with agents in V1
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    [Obsolete("This command should not be used anymore",false)]
    public class SetTaskToObsoleteCommand : CommandManager<SetTaskToObsoleteModel>
    {
        /// <summary>
        /// This identifier must stay as it is so older agents still recognize the command. The
        /// Obsolete flag is false, so use gives only a warning.
        /// </summary>
        public const string GUID = "EBEC9583-6FC6-483E-94CE-FA207B51F685";
        /// <summary>
        /// Shared adapter and controller identifiers, the same as for the current commands.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// Resolves to GUID through the Guid attribute. This routing identity is what older agents
        /// match against.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }
        private bool isEditable = true;
    }
}
