/*
 * Base model that carries a message number, message text and message parameters.
 */
namespace Miletia.Common.Models
{
    public interface IModel
    {
        int MessageNumber { get; set; }
        string Message { get; set; }

        string[] MessageParams { get; set; }
    }
}
