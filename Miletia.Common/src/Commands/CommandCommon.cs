using System;
using System.Xml.Serialization;
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.Commands
{
    /// <summary>Class principal of command.</summary>
    /// <typeparam name="T">Model of the command</typeparam>
    [Serializable]
    public abstract class CommandCommon<T> : Command<T>, ICommandCommon<T>
        where T : IModelCommand
    {
        #region Properties

        /// <summary>
        ///   Have the url of the client. If this url exist is means that the client want a response to master
        /// </summary>
        public string WebClientUrl { get; set; }

        #endregion
    }
}
