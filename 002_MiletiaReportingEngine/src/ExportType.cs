namespace Miletia.ReportingEngine
{
    /// <summary>
    /// Members use implicit values, so reordering them changes each numeric value.
    /// </summary>
    public enum ExportType
    {
        CSV,
        JSON,
        XML
    }
}
