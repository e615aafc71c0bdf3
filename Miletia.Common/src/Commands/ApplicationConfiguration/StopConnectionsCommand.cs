/*
 * Serializable tray command that carries an InfoConnectionLauncher to the adapter and controller
 * the other application configuration commands use. It matches StartConnectionCommand in
 * everything but its Guid, so CommandGuid is what tells the two apart.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using Miletia.Common.Command;
using Miletia.Common.ConnectionLauncher;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class StopConnectionsCommand : Command<InfoConnectionLauncher>, ICommandTray<InfoConnectionLauncher>
    {
        public const string GUID = "41E2D211-85A6-4EF2-A35B-8EE42DB47DCE";
        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        public override Guid CommandGuid => typeof(StopConnectionsCommand).GUID;
    }
}
