/*
 * Generic and plain forms of one serializable write filter command. The generic class takes any
 * WriteFilterModel subtype and sends it to IAdapterCommon, and the plain class fixes T to
 * WriteFilterModel.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class WriteFilterCommand<T> : CommandCommon<T> where T : WriteFilterModel
    {
        public const string GUID = "C1CE9EA1-7DD0-4DBA-BDE8-7A1A26EBDE64";

        public override Guid AdapterGuid { get => typeof(IAdapterCommon).GUID; }

        public override Guid ControllerGuid { get => typeof(IAdapterCommon).GUID; }

        /// <summary>
        /// Read from the open generic definition, so the result does not depend on T.
        /// </summary>
        public override Guid CommandGuid { get => typeof(WriteFilterCommand<>).GUID; }
    }

    [Serializable]
    [Guid(GUID)]
    public class WriteFilterCommand : WriteFilterCommand<WriteFilterModel>
    {
        public const string GUID = "C1CE9EA1-7DD0-4DBA-BDE8-7A1A26EBDE64";

        public override Guid CommandGuid { get => typeof(WriteFilterCommand).GUID; }
    }
}
