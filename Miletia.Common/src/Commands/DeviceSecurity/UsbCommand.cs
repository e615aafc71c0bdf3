using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceSecurity;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceSecurity
{
    /// <summary>
    /// Command que guarda el comando para habilitar o deshabilitar el puerto USB
    /// </summary>
    [Serializable]
    [Guid(UsbCommand.GUID)]
    public class UsbCommand : Command<UsbModel>, ICommandEditable
    {
        /// <summary>
        /// Bound to the type by the Guid attribute and read back by CommandGuid; must not change
        /// once commands of this type exist.
        /// </summary>
        public const string GUID = "4BD9CA79-B294-434B-9E08-6592E86459E5";

        #region ICommand Members

        /// <summary>
        /// GUID cliente
        /// </summary>
        public override Guid AdapterGuid
        {
            get
            {
                return new Guid("69D9F157-F651-4569-AAAB-8DA097114098");
            }
        }

        /// <summary>
        /// GUID servidor
        /// </summary>
        public override Guid ControllerGuid
        {
            get
            {
                return new Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F");
            }
        }

        /// <summary>
        /// GetType() resolves at run time, so a derived class would report its own GUID.
        /// </summary>
        public override Guid CommandGuid
        {
            get { return GetType().GUID; }
        }

        /// <summary>
        /// Indica si comando es persistente
        /// </summary>
        public override bool IsPersistant
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Starts editable; any caller may turn it off, while visibility stays fixed at true.
        /// </summary>
        private bool isEditable = true;
        /// <summary>
        /// Permite editar un comando
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            set { isEditable = value; }
        }

        /// <summary>
        /// Indica si el comando es visible en una lista
        /// </summary>
        public bool IsViewable
        {
            // Always true with no setter, so this command cannot be hidden from a list.
            get { return true; }
        }

        #endregion
    }
}
