/*
 * Declares the boot screen configuration command, typed as ICommandTransfer over
 * ConfigurationBootScreenModel and editable through ICommandEditable. It reports itself persistent
 * and not viewable, and a new instance starts not editable.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.UserExperience;

namespace Miletia.Common.Commands.UserExperience
{
    [Serializable]
    [Guid(GUID)]
    public class ConfigurationBootScreenCommand : Command<ConfigurationBootScreenModel>, ICommandTransfer<ConfigurationBootScreenModel>, ICommandEditable
    {
        public const string GUID = "2EF9BEF1-4EB9-4621-9BE7-B3D3016A383E";

        #region Implementations
        public override Guid AdapterGuid => new Guid("EA3A7BAD-1121-479D-9780-E8A6323ED14A");
        public override Guid ControllerGuid => new Guid("C2F1A35C-F50D-4E0C-B670-57FFED665344");
        public override Guid CommandGuid => typeof(ConfigurationBootScreenCommand).GUID;
        /// <summary>
        /// Fixed at true, and because there is no setter, no instance can change it.
        /// </summary>
        public override bool IsPersistant { get => true; }
        #endregion

        #region Properties
        /// <summary>
        /// <see cref="ICommandEditable.IsEditable"/>
        /// </summary>
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        /// <summary>
        /// <see cref="ICommandEditable.IsViewable"/>
        /// </summary>
        public bool IsViewable { get => false; }
        #endregion

        #region Variables
        /// <summary>
        /// Has no initializer, so it starts false, and a new instance is not editable until
        /// IsEditable is set to true.
        /// </summary>
        private bool isEditable;
        #endregion
    }
}
