namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// Where a screen stands against the main one.
    /// </summary>
    public enum ExtendAction
    {
        Internal,
        Clone,
        Up,
        Down,
        Left,
        Right
    }
}
