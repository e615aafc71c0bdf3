/*
 * Five engine kinds numbered from 1, so Standard is 2 and SqlDatabase is 5.
 */
namespace Miletia.Dao.Utils.Models
{
    public enum EngineType
    {
        DesktopEngine = 1,
        Standard,
        Enterprise,
        Express,
        SqlDatabase
    }
}
