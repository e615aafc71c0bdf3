/*
 * Declares the command whose result is a list of WriteFilterModel entries. It shares its
 * controller GUID with WriteFilterEWFCommand but uses its own adapter.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.WriteFilter
{
    [Serializable]
    [Guid(GUID)]
    public class WriteFilterInfoCommand : Command<IModelList<WriteFilterModel>>
    {
        public const string GUID = "595C9E3F-17E9-467E-8D4B-DB2A752DD6F7";

        #region Implementations
        public override Guid AdapterGuid => new Guid("98E1572C-39BB-401C-8771-6D5CE366FF31");
        public override Guid ControllerGuid => new Guid("9A3FB0D2-251B-4C02-8808-E16CE4CF8769");
        /// <summary>
        /// Uses the runtime type, so a subclass would report its own GUID instead of this one.
        /// </summary>
        public override Guid CommandGuid => this.GetType().GUID;
        #endregion
    }
}
