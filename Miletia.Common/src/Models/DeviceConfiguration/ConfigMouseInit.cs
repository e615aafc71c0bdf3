/*
 * Holds mouse settings: button hand, double-click and cursor speeds, cursor shadow and hiding
 * while typing; its members match ConfigurationMouseModel one for one.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigMouseInit : IModelCommand
    {    
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public Boolean RightHand { get; set; }

        public Int32 DblClickSpeed { get; set; }

        public Int32 CursorSpeed { get; set; }

        public Boolean CursorShadow { get; set; }

        public Boolean HideCursorWhenTyping { get; set; }

        public String Message { get; set; }
    }
}
