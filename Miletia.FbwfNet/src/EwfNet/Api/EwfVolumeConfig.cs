/*
 * Three enum fields laid out sequentially, each marshalled as a 4-byte int.
 */
namespace Miletia.EwfNet.Api
{
    internal struct EwfVolumeConfig
    {
        public EwfType Type;

        public EwfState State;

        public EwfCmd BootCommand;
    }
}
