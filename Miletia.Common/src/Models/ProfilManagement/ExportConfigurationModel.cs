using System;
using System.Collections.Generic;
using Miletia.Common.Command;

namespace Miletia.Common.Models.ProfilManagement
{
    /// <summary>
    /// Configuration export command that holds a list of commands.
    /// </summary>
    [Serializable]
    public class ExportConfigurationModel : IModelCommand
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
        ///     Gets or sets the commands.
        /// </summary>
        /// <value>
        ///     The commands.
        /// </value>
        public IList<ICommand> Commands { get; set; }

        /// <summary>
        ///     Gets or Sets Message
        /// </summary>
        public string Message { get; set;}

        /// <summary>
        /// Commands starts as an empty list so that callers can append to it without a null check.
        /// </summary>
        public ExportConfigurationModel()
        {
            Commands = new List<ICommand>();
        }
    }
}
