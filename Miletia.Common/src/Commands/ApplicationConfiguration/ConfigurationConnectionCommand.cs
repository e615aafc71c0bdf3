/*
 * Serializable command that carries a ConfigurationConnectionsModel and names, by fixed Guids, the
 * adapter and controller it goes to. It uses the same adapter and controller pair as the other
 * application configuration commands here, and reads of IsPersistant always return true.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.ApplicationConfiguration;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class ConfigurationConnectionCommand : Command<ConfigurationConnectionsModel>, ICommandEditable
    {
        /// <summary>
        /// The Guid attribute above reads this constant, so CommandGuid returns this same value.
        /// </summary>
        public const string GUID = "AC7F673C-6684-4D7A-B6B6-04C8BFC41373";
        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        public override Guid CommandGuid => typeof(ConfigurationConnectionCommand).GUID;

        public override bool IsPersistant => true;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
