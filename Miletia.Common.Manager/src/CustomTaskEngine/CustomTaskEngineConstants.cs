/*
 * Holds the logger name shared by every custom task engine.
 */
namespace Miletia.Common.Manager.CustomTaskEngine
{
    public static class CustomTaskEngineConstants
    {
        public const string LOGGER_NAME = "UpdateEngine";
    }
}
