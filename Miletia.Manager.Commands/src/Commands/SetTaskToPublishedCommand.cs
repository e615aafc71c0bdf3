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
    public class SetTaskToPublishedCommand : CommandManager<SetTaskToPublishedModel>
    {
        /// <summary>
        /// The same identifier as the SetTaskToPublishedCommand in Miletia.Manager.Commands, so
        /// both types share one routing identity.
        /// </summary>
        public const string GUID = "E147E2BB-4A4A-4FFC-9839-7C8E4832F90A";
        /// <summary>
        /// Same adapter and controller pair as every other manager command.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// Type.GUID reads the Guid attribute, so this equals the GUID constant.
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
