namespace Miletia.Manager.Common.Models.Autocomplete
{
    /// <summary>
    /// An entry offered by an autocomplete list.
    /// </summary>
    public interface IAutoCompleteItem
    {
    }
}
