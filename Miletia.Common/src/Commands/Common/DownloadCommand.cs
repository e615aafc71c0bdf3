/*
 * Serializable command that carries a DownloadModel to the common adapter, whose Guid it reads
 * from the IAdapterCommon interface type. Like UploadCommand, it uses Guid.Empty as its
 * controller.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class DownloadCommand : CommandCommon<DownloadModel>
    {
        public const string GUID = "45CC6B89-B774-4703-B305-7FD253D9D66C";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => Guid.Empty; }

        public override Guid CommandGuid { get => typeof(DownloadCommand).GUID; }
    }
}
