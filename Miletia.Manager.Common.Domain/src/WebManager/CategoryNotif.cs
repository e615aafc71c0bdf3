/*
 * Notification categories; PlayPolicy, value 0, is the only one.
 */
namespace Miletia.Manager.Common.Domain.WebManager
{
    public enum CategoryNotif
    {
        PlayPolicy
    }
}
