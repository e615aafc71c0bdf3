/*
 * Serializable manager command carrying a MailSendModel; unlike its siblings it exposes
 * IsEditable, backed by a field that starts true, and reports IsViewable as false.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands
{
    [Serializable]
    [Guid(GUID)]
    public class MailSendCommand : CommandManager<MailSendModel>
    {
        public const string GUID = "BC931184-1F71-4FEE-98C3-1F203F14D61C";

        public override Guid AdapterGuid => Guid.Parse("a4ee4841-c988-44ef-8503-808181c54498");
        public override Guid ControllerGuid => Guid.Parse("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");
        public override Guid CommandGuid => GetType().GUID;
        public bool IsPersistant
        {
            get { return base.IsPersistant; }
            set { base.IsPersistant = value; }
        }

        private bool isEditable = true;
        /// <summary>
        /// Plain read-write access to isEditable; new instances start editable.
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            set { isEditable = value; }
        }

        /// <summary>
        /// Fixed at false; there is no setter to change it.
        /// </summary>
        public bool IsViewable => false;
    }
}
