namespace Miletia.Dao.Models
{
    /// <summary>
    /// Marks a model sent to the web console.
    /// </summary>
    public interface IUiModel
    {
    }
}
