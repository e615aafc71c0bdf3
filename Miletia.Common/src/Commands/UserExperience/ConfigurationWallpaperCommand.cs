/*
 * Declares the wallpaper configuration command, typed as ICommandTransfer and ICommandAgent over
 * ConfigurationWallpaperModel and also implementing ICommandEditable. Of the three UserExperience
 * commands, it is the only one that is both viewable and editable from construction.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.UserExperience;

namespace Miletia.Common.Commands.UserExperience
{
    [Serializable]
    [Guid(GUID)]
    public class ConfigurationWallpaperCommand : Command<ConfigurationWallpaperModel>, ICommandTransfer<ConfigurationWallpaperModel>, ICommandAgent<ConfigurationWallpaperModel>, ICommandEditable
    {
        public const string GUID = "B491E1CA-33E9-4398-BC93-E62CD3D85F12";

        #region Implementations
        public override Guid AdapterGuid => new Guid("EA3A7BAD-1121-479D-9780-E8A6323ED14A");
        public override Guid ControllerGuid => new Guid("C2F1A35C-F50D-4E0C-B670-57FFED665344");
        /// <summary>
        /// Equals GUID through the [Guid] attribute.
        /// </summary>
        public override Guid CommandGuid => typeof(ConfigurationWallpaperCommand).GUID;
        /// <summary>
        /// Has no setter, so every instance reports itself persistent.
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
        public bool IsViewable { get => true; }
        #endregion

        #region Variables
        /// <summary>
        /// Initialized true, so a new instance is editable, and the IsEditable setter can turn that
        /// off.
        /// </summary>
        private bool isEditable = true;
        #endregion
    }
}
