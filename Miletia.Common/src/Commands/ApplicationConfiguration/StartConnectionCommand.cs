/*
 * Serializable tray command that carries an InfoConnectionLauncher and has no editable flags. It
 * shares its model type and its adapter and controller Guids with StopConnectionsCommand, and only
 * its own Guid tells the two apart.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.ConnectionLauncher;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class StartConnectionCommand : Command<InfoConnectionLauncher>, ICommandTray<InfoConnectionLauncher>
    {
        public const string GUID = "725BA8D5-F6F9-4063-B894-DA0AF27DD4FE";
        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        public override Guid CommandGuid => typeof(StartConnectionCommand).GUID;
    }
}
