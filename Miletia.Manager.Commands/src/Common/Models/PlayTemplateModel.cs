/*
 * Serializable payload naming a TemplateId and target Guids in To; like PlayCommandOnAgentModel it
 * also implements IRecipeModelCommand with a RecipeId.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models
{
    [Serializable]
    public class PlayTemplateModel : IModelCommand, IRecipeModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }

        public bool PersistantCmd { get; set; }
        public IList<Guid> To { get; set; }
        public int TemplateId { get; set; }

        public PlayTemplateModel()
        {
            // To starts empty; MessageParams stays null.
            To = new List<Guid>();
        }
        public int RecipeId { get; set; }
    }
}
