/*
 * Serializable payload carrying a list of CommandPoco entries for the target Guids in To; it also
 * implements IRecipeModelCommand and carries a RecipeId.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Common.Models
{
    [Serializable]
    public class PlayCommandOnAgentModel : IModelCommand, IRecipeModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }

        public bool PersistantCmd { get; set; }
        public IList<Guid> To { get; set; }
        public IList<CommandPoco> Commands { get; set; }

        public PlayCommandOnAgentModel()
        {
            // Commands is not created here and stays null until assigned.
            To = new List<Guid>();
        }

        public int RecipeId { get; set; }
    }
}
