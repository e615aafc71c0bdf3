/*
 * Defines a serializable command that carries a ConfigurationEnvironmentVariablesModel, routed
 * through the adapter and controller GUIDs shared by the device configuration commands.
 * Persistence is not fixed here. The hiding IsPersistant property passes get and set straight to
 * the base. IsViewable is constant true, and IsEditable wraps a field that starts true.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable]
    [Guid(ConfigurationEnvironmentVariablesCommand.GUID)]
    public class ConfigurationEnvironmentVariablesCommand : Command<ConfigurationEnvironmentVariablesModel>, ICommandEditable
    {
        public const string GUID = "20E8F017-0BF7-458A-BCA7-6DEF5DDF7D22";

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
                // GetType() resolves at runtime, so a subclass would report its own GUID rather
                // than the constant above.
                return GetType().GUID;
            }
        }

        /// <summary>
        /// This hides the base property instead of overriding it. Both accessors pass through to
        /// the base, so a write here is what a base-typed reader sees.
        /// </summary>
        public new bool IsPersistant
        {
            get
            {
                return base.IsPersistant;
            }
            set
            {
                base.IsPersistant = value;
            }
        }

        #endregion

        /// <summary>
        /// Starts true, and only the IsEditable setter changes it.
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
            get { return true; }
        }
    }
}
