namespace Miletia.Manager.Common.Models.WebService
{
    /// <summary>
    /// A request received by the web service.
    /// </summary>
    public interface IModelRequest
    {
    }
}
