namespace Miletia.AndroidDevicesManagement.gapi.models.operations
{
    /// <summary>
    /// Metadata carried by an <see cref="Operation"/>; MetadataConverter reads and writes the concrete type.
    /// </summary>
    public interface IOperationMetadata
    {
    }
}
