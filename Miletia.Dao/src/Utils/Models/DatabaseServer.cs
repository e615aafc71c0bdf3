
/*
 * A plain data holder for server details: version, product level, edition and engine type, plus an
 * IsMySQL flag that defaults to false.
 */
namespace Miletia.Dao.Utils.Models
{
    public class DatabaseServer
    {
        public bool IsMySQL = false;

        public string ProductVersion { get; set; }

        public string ProductLevel { get; set; }

        public string Edition { get; set; }

        public EngineType EngineEdition { get; set; }
    }
}
