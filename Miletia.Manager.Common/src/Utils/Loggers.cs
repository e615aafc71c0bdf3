/*
 * Holds the logger name used by the agent identifier search engine.
 */
namespace Miletia.Manager.Common.Utils
{
  public static class Loggers
  {
    public const string AgentIdentifierSearchEngine = "AgentIdentifierSearchEngine";
  }
}
