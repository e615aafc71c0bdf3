/*
 * Declares the command that returns a single PartitionModel. It shares its adapter and controller
 * GUIDs with GetInfoCommand and differs only in its own identifier and result type.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Inventory;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [Guid(GUID)]
    public class GetPartitionCommand : Command<PartitionModel>
    {
        public const string GUID = "2CAE1BD5-5B88-4E63-9F55-982CF77C5B08";

        #region Implementations
        public override Guid AdapterGuid => new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9");
        public override Guid ControllerGuid => new Guid("3680AD67-49EB-4F59-B336-3FE43474CD61");
        /// <summary>
        /// Comes from the [Guid] attribute on the class, so it matches GUID.
        /// </summary>
        public override Guid CommandGuid => typeof(GetPartitionCommand).GUID;
        #endregion
    }
}
