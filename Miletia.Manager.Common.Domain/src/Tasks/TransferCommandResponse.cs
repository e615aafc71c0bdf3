using System;
using Miletia.Common.Models;

namespace Miletia.Manager.Common.Domain.Tasks
{
    /// <summary>
    /// Transfer result. Name and ResourceGuid identify the file sent, and Size is the total size of
    /// all files sent.
    /// </summary>
    public class TransferCommandResponse : CommandResponseResult
    {
        public string Name { get; set; } //The name of the sent file
        public Guid ResourceGuid { get; set; } //GUID of the sent file
        public long Size { get; set; } //Total size of files sent
        public string ModelName { get; set; }

        public TransferCommandResponse(CommandResponseResultState state, IModel model) : base(state, model)
        {
        }
    }
}
