using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Commands.Common;

namespace Miletia.Common.Commands.WriteFilter
{
    /// <summary>
    /// UWF write filter command, editable and viewable like WriteFilterEWFCommand; the UWF adapter
    /// recognises it by its GUID.
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class WriteFilterUWFCommand : WriteFilterCommand<WriteFilterUWFModel>, ICommandEditable
    {
        public const string GUID = "A9F74835-46FF-4C21-AE71-8D233C72D93B";

        #region Implementations
        public override Guid AdapterGuid => new Guid("8897D9E1-CD5F-43DF-AAB1-F8103690080A");
        public override Guid ControllerGuid => new Guid("9A3FB0D2-251B-4C02-8808-E16CE4CF8769");
        public override Guid CommandGuid => typeof(WriteFilterUWFCommand).GUID;
        #endregion

        #region Properties
        public bool IsEditable { get; set; } = true;

        public bool IsViewable { get => true; }
        #endregion
    }
}
