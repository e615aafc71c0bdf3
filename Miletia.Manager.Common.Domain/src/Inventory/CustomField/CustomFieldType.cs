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
        Email = 5,
        // Names used by callers for the same types keep their stored numbers. User: the fields
        // whose values notifications mail to (Miletia.Manager.AutomaticPolicies SendNotificationTools), the Email type.
        FileType = File,
        CstmFldTypeFile = File,
        CUSTOM_BLOB = File,
        DateType = Date,
        CUSTOM_DATE = Date,
        TextType = Text,
        CUSTOM_TEXT = Text,
        CUSTOM_CHAR = Text,
        NumberType = Number,
        CUSTOM_INTEGER = Number,
        Boolean = Bool,
        BooleanType = Bool,
        CUSTOM_BOOLEAN = Bool,
        User = Email
    }
}
