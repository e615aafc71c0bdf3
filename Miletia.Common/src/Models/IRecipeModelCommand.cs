namespace Miletia.Common.Models
{
    /// <summary>
    /// Recipe that a command belongs to.
    /// </summary>
    public interface IRecipeModelCommand
    {
        /// <summary>
        /// Unique recipe for each command
        /// </summary>
        /// <value>
        /// The command unique recipe.
        /// </value>
        int RecipeId { get; set; }
    }
}
