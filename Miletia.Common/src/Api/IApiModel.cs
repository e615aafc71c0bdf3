namespace Miletia.Common.Api
{
    /// <summary>
    /// Model exchanged with the REST API.
    /// </summary>
    public interface IApiModel
    {
    }
}
