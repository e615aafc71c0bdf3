/*
 * Declares the EWF write filter command, built on WriteFilterCommand over WriteFilterEWFModel and
 * implementing ICommandEditable. A new instance is editable, and it is always viewable.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common.Commands.Common;

namespace Miletia.Common.Commands.WriteFilter
{
    [Serializable]
    [Guid(GUID)]
    public class WriteFilterEWFCommand : WriteFilterCommand<WriteFilterEWFModel>, ICommandEditable
    {
        public const string GUID = "CE300AED-99B8-4F7C-9426-390BDF9D1C24";

        #region Implementations
        public override Guid AdapterGuid => new Guid("4E66C267-CC42-41F9-8980-C79B8E0E59DA");
        /// <summary>
        /// WriteFilterInfoCommand uses this same controller GUID, while its adapter GUID differs.
        /// </summary>
        public override Guid ControllerGuid => new Guid("9A3FB0D2-251B-4C02-8808-E16CE4CF8769");
        /// <summary>
        /// Bound to GUID through the [Guid] attribute.
        /// </summary>
        public override Guid CommandGuid => typeof(WriteFilterEWFCommand).GUID;
        #endregion

        #region Properties
        /// <summary>
        /// <see cref="ICommandEditable.IsEditable"/>
        /// </summary>
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        /// <summary>
        /// <see cref="ICommandEditable.IsViewable"/>
        /// </summary>
        public bool IsViewable { get => true; }
        #endregion

        #region Variables
        /// <summary>
        /// Starts true; IsEditable gets and sets this field directly, so any caller may toggle it.
        /// </summary>
        private bool isEditable = true;
        #endregion
    }
}
