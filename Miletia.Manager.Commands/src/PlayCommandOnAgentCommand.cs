/*
 * Serializable manager command carrying a PlayCommandOnAgentModel, so its payload holds the
 * CommandPoco list, target Guids and RecipeId.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    [Serializable]
    [Guid(GUID)]
    public class PlayCommandOnAgentCommand : CommandManager<PlayCommandOnAgentModel>
    {
        public const string GUID = "97C4A7B7-CB5E-4AF7-BA28-B375F47D6E3C";

        /// <summary>
        /// Same adapter and controller pair as every other manager command.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// Type.GUID on this class returns its Guid attribute value, which is the GUID constant.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;
        /// <summary>
        /// Hides the base property with a plain pass-through, so both paths share the base state.
        /// </summary>
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }

        private bool isEditable = true;
    }
}
