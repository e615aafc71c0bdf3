/*
 * Declares the command whose result is a list of ServiceModel entries. It uses the shared monitor
 * adapter GUID and a controller GUID that no other command here uses.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;

namespace Miletia.Common.Commands.Monitor
{
    [Serializable]
    [Guid(GUID)]
    public class ServiceRunningCommand : Command<IModelList<ServiceModel>>
    {
        public const string GUID = "E4B72546-591C-4FAF-8EDB-7B645B422AA1";

        #region Implementations
        public override Guid AdapterGuid => new Guid("19372018-7766-4D1E-AB21-734DC0C742DC");
        public override Guid ControllerGuid => new Guid("8C4148DB-8A20-4FC2-814A-BBAD80377B16");
        /// <summary>
        /// Follows GUID through the [Guid] attribute.
        /// </summary>
        public override Guid CommandGuid => typeof(ServiceRunningCommand).GUID;
        #endregion
    }
}
