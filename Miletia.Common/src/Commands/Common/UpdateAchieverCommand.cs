/*
 * Serializable command that carries an UpdateAchieverModel and uses one Guid as both adapter and
 * controller. UptimeCommand uses that same Guid for both, and SleepCommand uses it as its adapter.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class UpdateAchieverCommand : CommandCommon<UpdateAchieverModel>
    {
        public const string GUID = "ABCDC5D7-5E78-4B59-935C-7F297C63892A";

        public override Guid AdapterGuid => new Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74");

        public override Guid ControllerGuid => new Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74");

        public override Guid CommandGuid => GetType().GUID;
    }
}
