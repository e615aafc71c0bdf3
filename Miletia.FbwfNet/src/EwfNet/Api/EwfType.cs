/*
 * Type codes 0 to 2, stored in EwfVolumeConfig.Type; Serializable permits .NET serialization.
 */
namespace Miletia.EwfNet.Api
{
	[System.Serializable]
    public enum EwfType
    {
        EWF_DISK = 0,
        EWF_RAM = 1,
        EWF_RAM_REG = 2,
    }
}
