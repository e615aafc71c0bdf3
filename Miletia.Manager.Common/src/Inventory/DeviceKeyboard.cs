/*
 * Keyboard record adding NbFunctionKeys, Caption, Description and Type, all strings, to the
 * Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class DeviceKeyboard : Hardware
    {
        public string NbFunctionKeys { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
    }
}
