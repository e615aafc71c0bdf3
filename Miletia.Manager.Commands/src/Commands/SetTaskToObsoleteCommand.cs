using System;
using System.Runtime.InteropServices;
using Miletia.Manager.Commands.Models;

namespace Miletia.Manager.Commands.Commands
{
    /// <summary>
    /// This command should not be used and is present for compatibility reason with agents in V1
    /// </summary>
    [Serializable]
    [Obsolete("This command should not be used anymore", false)]
    [Guid(GUID)]
    public class SetTaskToObsoleteCommand : CommandManager<SetTaskToObsoleteModel>
    {
        /// <summary>
        /// The same identifier as the SetTaskToObsoleteCommand in Miletia.Manager.Commands, so both
        /// types carry one routing identity.
        /// </summary>
        public const string GUID = "EBEC9583-6FC6-483E-94CE-FA207B51F685";
        /// <summary>
        /// Same adapter and controller pair as the other manager commands.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// Resolves through the Guid attribute to the GUID constant above.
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
