/*
 * Serializable command that carries a FileTransferConfigurationModel to the common adapter and to
 * a controller Guid of its own. It is editable by default and always viewable.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class FileTransferConfigurationCommand : CommandCommon<FileTransferConfigurationModel>, ICommandEditable
    {
        public const string GUID = "5C1BCF4B-ABCC-4801-B62D-C1D0E7E62049";
        public override Guid AdapterGuid => typeof(IAdapterCommon).GUID;
        public override Guid ControllerGuid => new Guid("9AFD170E-B2AE-4716-A757-9ABF1ED0D711");
        /// <summary>
        /// Taken from the runtime type, so a subclass reports its own Guid rather than this
        /// class's.
        /// </summary>
        public override Guid CommandGuid => GetType().GUID;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
