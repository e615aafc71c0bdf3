/*
 * Exposes a read-only label and background color string for chart items.
 */
namespace Miletia.Dao.Models
{
    public interface IChartItem
    {
        string Label { get; }
        string BackgroundColor { get; }
    }
}
