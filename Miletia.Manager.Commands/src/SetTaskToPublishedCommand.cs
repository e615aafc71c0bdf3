/*
 * Serializable, obsolete manager command carrying Miletia.Common.Models.SetTaskToPublishedModel;
 * it shares its GUID constant with the SetTaskToPublishedCommand in
 * Miletia.Manager.Commands.Commands, so both types report the same CommandGuid.
 */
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
    [Obsolete("This command should not be used anymore", false)]
    public class SetTaskToPublishedCommand : CommandManager<SetTaskToPublishedModel>
    {
        public const string GUID = "E147E2BB-4A4A-4FFC-9839-7C8E4832F90A";
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// Equals GUID here because Type.GUID reads the Guid attribute, which is set from that
        /// constant.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;
        /// <summary>
        /// Hides the base property and forwards both get and set to it.
        /// </summary>
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }
        private bool isEditable = true;
    }
}
