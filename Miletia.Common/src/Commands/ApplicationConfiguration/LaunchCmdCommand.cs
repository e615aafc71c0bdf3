/*
 * Serializable, transferable command that carries a LaunchCmdModel. Unlike the commands that
 * override persistence to true, it exposes its persistence flag through a public setter.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.ApplicationConfiguration;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class LaunchCmdCommand : Command<LaunchCmdModel>, ICommandEditable, ICommandTransfer<LaunchCmdModel>
    {
        public const string GUID = "EAD05917-8D1B-4703-9D4A-9F04A3B927EE";

        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        public override Guid CommandGuid => typeof(LaunchCmdCommand).GUID;

        /// <summary>
        /// Hides the inherited property with a public getter and setter that both forward to it, so
        /// the stored value stays the one the base class holds.
        /// </summary>
        public new bool IsPersistant { get => base.IsPersistant; set => base.IsPersistant = value; }

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
