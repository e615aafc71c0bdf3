namespace Miletia.Common.Dao
{
    /// <summary>
    /// Entity stored in the local database.
    /// </summary>
    public abstract class Entity
    {
        public int Id { get; set; }
    }
}
