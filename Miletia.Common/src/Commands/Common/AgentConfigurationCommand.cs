/*
 * Serializable, persistent command that carries an AgentConfigurationModel. It is built on
 * CommandCommon rather than Command and is sent to an adapter and a controller that no other
 * command here uses.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class AgentConfigurationCommand : CommandCommon<AgentConfigurationModel>, ICommandEditable
    {
        public const string GUID = "E17103DD-C4AC-4CED-8564-63946EEA4AC5";

        public override Guid AdapterGuid => new Guid("16314C2A-BC5B-4834-B5F8-0DC2123FEC66");
        public override Guid ControllerGuid => new Guid("FCBB2B80-DBC8-49D0-95ED-2CD2F03993E2");
        /// <summary>
        /// GetType() makes a derived class report its own type's Guid rather than this one.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;
        public override bool IsPersistant => true;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
