using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Commands.Common;

namespace Miletia.Common.Commands.WriteFilter
{
    /// <summary>
    /// FBWF write filter command, editable and viewable like WriteFilterEWFCommand; the FBWF adapter
    /// recognises it by its GUID.
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class WriteFilterFBWFCommand : WriteFilterCommand<WriteFilterFBWFModel>, ICommandEditable
    {
        public const string GUID = "AB61BEAF-4812-4C59-90A2-C539B42672BD";

        #region Implementations
        public override Guid AdapterGuid => new Guid("98E1572C-39BB-401C-8771-6D5CE366FF31");
        public override Guid ControllerGuid => new Guid("9A3FB0D2-251B-4C02-8808-E16CE4CF8769");
        public override Guid CommandGuid => typeof(WriteFilterFBWFCommand).GUID;
        #endregion

        #region Properties
        public bool IsEditable { get; set; } = true;

        public bool IsViewable { get => true; }
        #endregion
    }
}
