/*
 * Command codes 0 to 5; EwfVolumeConfig stores one as its BootCommand.
 */
namespace Miletia.EwfNet.Api
{
    public enum EwfCmd
    {
        EWF_NO_CMD = 0,
        EWF_ENABLE = 1,
        EWF_DISABLE = 2,
        EWF_SET_LEVEL = 3,
        EWF_COMMIT = 4,
        EWF_COMMIT_DISABLE = 5
    }
}
