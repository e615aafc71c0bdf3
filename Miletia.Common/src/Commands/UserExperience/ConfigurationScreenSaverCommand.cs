/*
 * Declares the screen saver configuration command, typed as ICommandTray, ICommandAgent and
 * ICommandEditable over ConfigurationScreenSaverModel. It is persistent and never viewable, and
 * editing stays off until a caller enables it.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.UserExperience;

namespace Miletia.Common.Commands.UserExperience
{
    [Serializable]
    [Guid(GUID)]
    public class ConfigurationScreenSaverCommand : Command<ConfigurationScreenSaverModel>, ICommandTray<ConfigurationScreenSaverModel>, ICommandAgent<ConfigurationScreenSaverModel>, ICommandEditable
    {
        public const string GUID = "C5C3226A-8D0E-4912-B275-4DF4A939195C";

        #region Implementations
        /// <summary>
        /// Shares this adapter and controller with the boot screen and wallpaper commands.
        /// </summary>
        public override Guid AdapterGuid => new Guid("EA3A7BAD-1121-479D-9780-E8A6323ED14A");
        public override Guid ControllerGuid => new Guid("C2F1A35C-F50D-4E0C-B670-57FFED665344");
        public override Guid CommandGuid => typeof(ConfigurationScreenSaverCommand).GUID;
        /// <summary>
        /// Expression-bodied override fixed at true, the same as in the boot screen and wallpaper
        /// commands.
        /// </summary>
        public override bool IsPersistant => true;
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
        /// Defaults to false, unlike the matching field in ConfigurationWallpaperCommand, which
        /// starts true.
        /// </summary>
        private bool isEditable;
        #endregion
    }
}
