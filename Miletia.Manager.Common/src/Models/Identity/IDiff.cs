namespace Miletia.Manager.Common.Models.Identity
{
    /// <summary>
    /// The difference found for one kind of identity conflict.
    /// </summary>
    public interface IDiff
    {
    }
}
