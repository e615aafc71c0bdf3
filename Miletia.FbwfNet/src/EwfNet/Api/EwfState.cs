/*
 * Volume state codes: enabled is 0 and disabled is 1.
 */
namespace Miletia.EwfNet.Api
{
    public enum EwfState
    {
        EWF_ENABLED = 0,
        EWF_DISABLED = 1
    }
}
