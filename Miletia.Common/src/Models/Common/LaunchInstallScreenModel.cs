/*
 * A command with the message fields plus one ReplaceShell flag, which is false unless set.
 */
using System;

namespace Miletia.Common.Models.Common
{
    [Serializable()]
    public class LaunchInstallScreenModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }
        public String[] MessageParams { get; set; }
        public String Message { get; set; }
        public Boolean ReplaceShell { get; set; }
    }
}
