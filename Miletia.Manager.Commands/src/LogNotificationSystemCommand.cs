/*
 * Serializable manager command carrying a LogNotificationSystemModel, identified by its Guid
 * attribute and paired with fixed adapter and controller Guids.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    [Serializable]
    [Guid(GUID)]
    public class LogNotificationSystemCommand : CommandManager<LogNotificationSystemModel>
    {
        public const string GUID = "32298473-4ECA-4F20-8F63-53CEFB4FDB7A";

        /// <summary>
        /// Guid.Parse ignores case, so the lower-case adapter string and the upper-case controller
        /// string parse alike; each access parses the string anew.
        /// </summary>
        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        public override Guid CommandGuid => GetType().GUID;
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }

        private bool isEditable = true;
    }
}
