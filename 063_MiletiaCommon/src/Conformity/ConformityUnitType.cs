namespace Miletia.Common.Conformity
{
    /// <summary>
    /// Value 1 is unused; members after Bytes count up from 2, so order matters.
    /// </summary>
    public enum ConformityUnitType
    {
        DateTime = 0,
        Bytes = 2,
        KiloBytes,
        MegaBytes,
        GigaBytes,
        TeraBytes,
        Version,
        String,
        Percentage,
        Boolean,
        Celcius,
        Farenheit,
        Kelvin,
        Integer,
        MegaHertz,
        Rules,
        Security,
        Tag,
        ProtectionStatus,
        BuildNumber
    }
}
