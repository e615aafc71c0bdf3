/*
 * PlayPolicy notification types numbered 2 to 5; no member is 0 or 1.
 */
namespace Miletia.Manager.Common.Domain.WebManager
{
    public enum TypeNotif
    {
        PlayPolicy_Hello = 2,
        PlayPolicy_InGroup = 3,
        PlayPolicy_Enrolled = 4,
        PlayPolicy_Change = 5
    }
}
