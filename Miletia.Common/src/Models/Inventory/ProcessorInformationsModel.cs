using System;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// Processor inventory entry. Type and speed are both free text, so a consumer that compares
    /// speeds must parse them first.
    /// </summary>
    [Serializable]
    public class ProcessorInformationsModel : IModelCommand
    {
        /// <summary>
        ///     Gets or Sets MessageNumber
        /// </summary>
        public int MessageNumber { get; set; }
        /// <summary>
        ///     Gets or Sets MessageParams
        /// </summary>
        public string[] MessageParams { get; set; }
        /// <summary>
        /// Gets or sets the type of the cpu.
        /// </summary>
        /// <value>
        /// The type of the cpu.
        /// </value>
        public string CpuType { get; set; }
        /// <summary>
        /// Gets or sets the cpu speed.
        /// </summary>
        /// <value>
        /// The cpu speed.
        /// </value>
        public string CpuSpeed { get; set; }
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }
    }
}
