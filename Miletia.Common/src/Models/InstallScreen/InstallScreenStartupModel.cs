/*
 * Carries only the message number, text and parameters, so the command type itself is the whole
 * payload.
 */
using System;

namespace Miletia.Common.Models.InstallScreen
{
    [Serializable]
    public class InstallScreenStartupModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }
    }
}
