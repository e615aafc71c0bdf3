/*
 * Chart payload: parallel arrays, one index per slice, plus a localized title.
 */
namespace Miletia.Manager.Queue;

public class ChartDataJson
{
    public int[] Data { get; set; }
    public string[] Colors { get; set; }
    public string[] Labels { get; set; }
    public AgentUpdateCategory[] Categories { get; set; }
    public string Title { get; set; }
}
