namespace Miletia.Manager.Common.Domain.Inventory.CustomField
{
    /// <summary>
    /// Values are stored as numbers, so reordering changes saved fields.
    /// </summary>
    public enum CustomFieldType
    {
        File = 0,
        Date = 1,
        Text = 2,
        Number = 3,
        Bool = 4,
        Email = 5
    }
}
