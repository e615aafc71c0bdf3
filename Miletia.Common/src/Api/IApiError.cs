/*
 * API model that carries an error's message and stack trace.
 */
namespace Miletia.Common.Api
{
    public interface IApiError : IApiModel
    {
        string Message { get; }
        string StackTrace { get; }
    }
}
