/*
 * Serializable manager command carrying a PlayTemplateModel with its TemplateId, targets and
 * RecipeId; its identity comes from the Guid attribute.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    [Serializable]
    [Guid(GUID)]
    public class PlayTemplateCommand : CommandManager<PlayTemplateModel>
    {
        public const string GUID = "8D974490-7D12-4E6A-99D9-89F73F26DD41";

        /// <summary>
        /// Shared adapter and controller identifiers, identical across all manager commands.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// Reads the type's Guid attribute through reflection, yielding the GUID constant for this
        /// class.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;
        /// <summary>
        /// Forwards get and set to the base member it hides, so no separate state is kept here.
        /// </summary>
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }

        private bool isEditable = true;
    }
}
