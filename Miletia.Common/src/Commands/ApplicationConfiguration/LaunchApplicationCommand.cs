/*
 * Serializable command that carries a LaunchApplicationModel and can also serve as a tray command.
 * It is sent to the same adapter and controller Guids as the other application configuration
 * commands here.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using Miletia.Common.Command;
using Miletia.Common.Models.ApplicationConfiguration;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class LaunchApplicationCommand : Command<LaunchApplicationModel>, ICommandTray<LaunchApplicationModel>, ICommandEditable
    {
        public const string GUID = "DE16D7E6-73A5-41A2-953D-79926433BBA1";
        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        /// <summary>
        /// typeof fixes the result to this class's Guid attribute, even when the runtime object is
        /// of a derived type.
        /// </summary>
        public override Guid CommandGuid => typeof(LaunchApplicationCommand).GUID;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
