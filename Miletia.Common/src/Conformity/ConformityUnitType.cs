/*
 * Lists the units a conformity value can be expressed in, each with one number and several alias
 * names. Aliases share their target's value, so parsing any of them yields the same unit.
 */
namespace Miletia.Common.Conformity
{
    public enum ConformityUnitType
    {
        DateTime = 0,
        /// <summary>
        /// Bytes starts at 2, leaving 1 unused, and the members after it count up implicitly:
        /// Version is 7, String 8 and BuildNumber 20. Inserting a member here would shift every
        /// later number.
        /// </summary>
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
        BuildNumber,

        // Units the list above lacks, numbered after BuildNumber.
        Months = 22,
        /// <summary>
        /// The explicit numbers skip 21 and 26 (FloatingDataMB is 25, MultipleFormats 27).
        /// </summary>
        Years = 23,
        FloatingDataGB = 24,
        FloatingDataMB = 25,
        MultipleFormats = 27,
        TextAndNumeric = 28,
        ArrayString = 29,

        // Short names the conformity engine and pages use for the units above; same values.
        Date = DateTime,
        Day = DateTime,
        ValueAsDate = DateTime,
        B = Bytes,
        FixedDataBytes = Bytes,
        ValueAsByte = Bytes,
        KB = KiloBytes,
        FixedDataKB = KiloBytes,
        ValueAsKB = KiloBytes,
        MB = MegaBytes,
        FixedDataMB = MegaBytes,
        ValueAsMB = MegaBytes,
        GB = GigaBytes,
        FixedDataGB = GigaBytes,
        ValueAsGB = GigaBytes,
        TB = TeraBytes,
        FixedDataTB = TeraBytes,
        ValueAsTB = TeraBytes,
        Str = String,
        Text = String,
        ValueAsString = String,
        ValueAsPourcent = Percentage,
        Bool = Boolean,
        ValueAsCelcius = Celcius,
        ValueAsFarenheit = Farenheit,
        ValueAsKelvin = Kelvin,
        Nbr = Integer,
        Numeric = Integer,
        ValueAsNumber = Integer,
        ValueAsMhz = MegaHertz,
        MonitoringRuleCommand = Rules
    }
}
