/*
 * Abstract command model whose Message is left for each subclass to implement. The message number
 * and parameters are shared.
 */
using System;
using Miletia.Common.Logging;
using Miletia.Common.Models;

namespace Miletia.Common.Agent
{
    [Serializable]
    public abstract class HardwareModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public abstract string Message { get; set; }
        public string[] MessageParams { get; set; }
    }
}
