/*
 * Serializable command that carries an UptimeModel and uses one Guid as both adapter and
 * controller, the same pair UpdateAchieverCommand uses. Its CommandGuid follows the runtime type.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class UptimeCommand : CommandCommon<UptimeModel>
    {
        public const string GUID = "EAF50879-3E4A-4A78-93D2-CF074905AF4B";

        public override Guid AdapterGuid => new Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74");

        public override Guid ControllerGuid => new Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74");

        public override Guid CommandGuid => GetType().GUID;
    }
}
