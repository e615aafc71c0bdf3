/*
 * Serializable manager command that carries a DeployRuleModel; its Guid attribute gives the type
 * identity that CommandGuid reports.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    [Serializable]
    [Guid(GUID)]
    public class DeployRuleCommand : CommandManager<DeployRuleModel>
    {
        public const string GUID = "3ED310F3-2598-4AD2-8F1A-FEFB69C9D96E";

        /// <summary>
        /// Shared adapter and controller identifiers. Every manager command routes through this same
        /// pair.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// For an instance of this class, Type.GUID returns the Guid attribute's value, so this
        /// equals the GUID constant.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;
        /// <summary>
        /// Declared without override, so it hides the base property while reading and writing the
        /// same base state.
        /// </summary>
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }

        private bool isEditable = true;
    }
}
