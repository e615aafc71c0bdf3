namespace Miletia.ReportingEngine
{
    /// <summary>
    /// Members use implicit values, so reordering them changes each numeric value.
    /// </summary>
    public enum ExportType
    {
        CSV,
        JSON,
        XML,
        // Checked by the web manager's task export; no export here produces it.
        Html
    }
}
