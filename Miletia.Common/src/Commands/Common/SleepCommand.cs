/*
 * Serializable command that carries a SleepModel, editable by default and always viewable. Its
 * adapter Guid is the one UpdateAchieverCommand and UptimeCommand also use, and its controller
 * Guid is the one FreeSpaceCommand uses.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    [Serializable]
    [Guid(GUID)]
    public class SleepCommand : CommandCommon<SleepModel>, ICommandEditable
    {
        public const string GUID = "327397D7-9DF2-4067-BB1D-744AF5A7C727";

        public override Guid AdapterGuid => new Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74");

        public override Guid ControllerGuid => new Guid("41126C2E-922A-4ED6-AC7D-B6BB08ED77DB");

        public override Guid CommandGuid => GetType().GUID;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
