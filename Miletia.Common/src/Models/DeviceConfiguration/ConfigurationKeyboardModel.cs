/*
 * Keyboard settings: separate Windows and Linux language ids, repeat delay and rate, NumLock,
 * cursor blink rate, and lists of KeyboardLayout and Slider entries.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationKeyboardModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        /// <summary>
        /// Virtual, like LanguageIdLinux, so a subclass can override either id; no other property
        /// here is virtual.
        /// </summary>
        public virtual String LanguageIdWindows { get; set; }

        public virtual String LanguageIdLinux { get; set; }

        public Int32 RepeatDelay { get; set; }

        public Int32 RepeatRate { get; set; }

        public Boolean NumLock { get; set; }

        public Int32 CursorBlinkRate { get; set; }

        public String Message { get; set; }

        public List<KeyboardLayout> Layouts { get; set; }

        public List<Slider> Sliders { get; set; }
    }
}
