using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceSecurity;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceSecurity
{
    /// <summary>
    /// Command que guarda el comando para habilitar o deshabilitar el disco removible del computador
    /// </summary>
    [Serializable]
    [Guid(RamDriveCommand.GUID)]
    public class RamDriveCommand : Command<RamDriveModel>, ICommandEditable
    {
        /// <summary>
        /// Bound to the type by the Guid attribute; CommandGuid reads it back, so the value must
        /// stay stable once commands exist.
        /// </summary>
        public const string GUID = "EFA87CC4-1FFA-4A8B-8EBA-E936DE2F3F69";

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
        /// GetType() resolves at run time, so subclasses report their own GUID.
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
        /// Starts editable; callers may switch it off per instance, while IsViewable below is fixed
        /// at true.
        /// </summary>
        private bool isEditable = true;
        /// <summary>
        /// Permite editar un comando
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            // No validation: any caller can flip editability at any time.
            set { isEditable = value; }
        }

        /// <summary>
        /// Indica si el comando es visible en una lista
        /// </summary>
        public bool IsViewable
        {
            // Always true; there is no setter, so this command can never be hidden from a list.
            get { return true; }
        }

        #endregion
    }
}
