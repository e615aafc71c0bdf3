/*
 * Colour strings in CSS rgba form for charts. Each is fully opaque except TRANSPARENT, whose alpha
 * is 0. Being const, the values are compiled into calling assemblies, so those assemblies must be
 * rebuilt after a change.
 */
namespace Miletia.Manager.Common.Models.Chart
{
  public static class ChartColors
  {
    public const string WHITE = "rgba(255, 255, 255, 1)";
    public const string BLACK = "rgba(0, 0, 0, 1)";
    public const string GREEN = "rgba(46, 204, 113, 1)";
    public const string ORANGE = "rgba(230, 126, 34, 1)";
    public const string RED = "rgba(231, 76, 60, 1)";
    public const string GREY = "rgba(189, 195, 199, 1)";
    public const string LIGHTGREY = "rgba(231, 231, 231, 1)";
    public const string YELLOW = "rgba(241, 196, 15, 1)";
    public const string PURPLE = "rgba(155, 89, 182, 1)";
    public const string TRANSPARENT = "rgba(0, 0, 0, 0)";
  }
}
