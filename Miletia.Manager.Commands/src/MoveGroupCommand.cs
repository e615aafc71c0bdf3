using System;
using System.Runtime.InteropServices;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    /// <summary>
    /// Routing identity comes from the Guid attribute, which is bound to GUID. Changing that
    /// constant changes which handler receives this command.
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class MoveGroupCommand : CommandManager<MoveGroupModel>
    {
        public const string GUID = "2AE14EE0-38CA-4AE2-8FB3-67DEF9768069";

        /// <summary>
        /// Adapter and controller identifiers are the same for every manager command, so all of them
        /// go through one route.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        /// <summary>
        /// Type.GUID reads the Guid attribute above, so this always equals the GUID constant.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }

        private bool isEditable = true;
    }
}
