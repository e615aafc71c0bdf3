/*
 * Serializable command that carries an UploadModel to the common adapter, with Guid.Empty as its
 * controller, like DownloadCommand. It also has an editable flag and a settable persistence flag.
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
    public class UploadCommand : CommandCommon<UploadModel>
    {
        public const string GUID = "C8C58B29-D3A8-42A4-A3E2-93D5AC6C24E9";

        public override Guid AdapterGuid => typeof(IAdapterCommon).GUID;
        public override Guid ControllerGuid => Guid.Empty;

        public override Guid CommandGuid => GetType().GUID;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }

        /// <summary>
        /// Hides the inherited property, and both accessors forward to it, so the value is held by
        /// the base class.
        /// </summary>
        public new bool IsPersistant { get => base.IsPersistant; set => base.IsPersistant = value; }
    }
}
