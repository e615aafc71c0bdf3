namespace Miletia.Manager.Common.Models.WebService
{
    /// <summary>
    /// A response returned by the web service.
    /// </summary>
    public interface IModelResponse
    {
    }
}
