/*
 * Tray form of the launch command: it inherits the LaunchCmdModel command and adds the tray
 * interface over the same model type, with the same adapter and controller Guids.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class LaunchCmdTrayCommand : LaunchCmdCommand, ICommandTray<Models.ApplicationConfiguration.LaunchCmdModel>
    {
        public new const string GUID = "EAD05917-8D1B-4703-9D4A-9F04A3B927EE";

        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        /// <summary>
        /// Overrides the base member, so even through a LaunchCmdCommand reference this returns the
        /// Guid read from this class's own attribute.
        /// </summary>
        public override Guid CommandGuid => typeof(LaunchCmdTrayCommand).GUID;

        public new bool IsPersistant { get => base.IsPersistant; set => base.IsPersistant = value; }

        private bool isEditable = true;
        public new bool IsEditable { get => isEditable; set => isEditable = value; }

        public new bool IsViewable { get => true; }
    }
}
