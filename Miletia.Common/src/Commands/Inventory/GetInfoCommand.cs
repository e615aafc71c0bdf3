/*
 * Declares the command whose result is an IModelList of HardwareModel entries, identified along
 * with its adapter and controller by fixed GUIDs.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Agent;

namespace Miletia.Common.Commands.Inventory
{
    [Serializable]
    [Guid(GUID)]
    public class GetInfoCommand : Command<IModelList<HardwareModel>>
    {
        public const string GUID = "B02ABE1F-9C13-4826-8046-CC73E0E5E4CA";

        #region Implementations
        /// <summary>
        /// Each read parses the string into a new Guid, and GetPartitionCommand uses these same
        /// adapter and controller values.
        /// </summary>
        public override Guid AdapterGuid => new Guid("F815858B-680D-4307-A13F-0A0EEA338BB9");
        public override Guid ControllerGuid => new Guid("3680AD67-49EB-4F59-B336-3FE43474CD61");
        public override Guid CommandGuid => typeof(GetInfoCommand).GUID;
        #endregion
    }
}
