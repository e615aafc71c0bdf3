/*
 * Defines a serializable command that carries a ConfigurationScriptModel, routed by the shared
 * device configuration adapter and controller GUIDs. It is persistent on every read. It does not
 * implement ICommandEditable, so it has no editable or viewable flags.
 */
using System;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationScriptCommand.GUID)]
    public class ConfigurationScriptCommand : Command<ConfigurationScriptModel>
    {
        public const string GUID = "C31007E0-CD8C-4FC2-A473-63BA510BD43F";

        #region ICommand Members

        /// <summary>
        /// GUID cliente
        /// </summary>
        public override Guid AdapterGuid
        {
            get
            {
                return new Guid("A66D711F-7AAB-49D6-874D-6BD1B834D8F2");
            }
        }

        /// <summary>
        /// GUID servidor
        /// </summary>
        public override Guid ControllerGuid
        {
            get
            {
                return new Guid("44333B2A-0D3A-4A97-A73A-9AA7A3CA8D14");
            }
        }

        public override Guid CommandGuid
        {
            get
            {
                // typeof names this class, so a subclass would still report this GUID constant.
                return typeof(ConfigurationScriptCommand).GUID;
            }
        }

        /// <summary>
        /// Returns a constant, so persistence cannot be turned off through this property.
        /// </summary>
        public override bool IsPersistant
        {
            get
            {
                return true;
            }
        }

        #endregion
    }
}
