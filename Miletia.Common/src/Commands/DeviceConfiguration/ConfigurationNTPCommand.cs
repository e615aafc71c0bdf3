/*
 * Defines a serializable command that carries a ConfigurationNTPModel, routed through the adapter
 * and controller GUIDs shared by the device configuration commands. IsPersistant hides the base
 * property and passes both accessors through, so persistence stays whatever the base holds.
 * IsViewable is constant true. IsEditable wraps a field that starts true.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Models.DeviceConfiguration;
using System.Runtime.InteropServices;

namespace Miletia.Common.Commands.DeviceConfiguration
{
    [Serializable()]
    [Guid(ConfigurationNTPCommand.GUID)]
    public class ConfigurationNTPCommand : Command<ConfigurationNTPModel>, ICommandEditable
    {
        public const string GUID = "686AC0B8-F220-445A-AE1B-851B5EC591B4";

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
                // typeof names this class, so a derived class would still report this GUID
                // constant.
                return typeof(ConfigurationNTPCommand).GUID;
            }
        }

        /// <summary>
        /// This is declared new, not override. Base-typed callers go straight to the base property,
        /// and this one passes both get and set to that same value.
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
