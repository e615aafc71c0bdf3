/*
 * Five file kinds with explicit values 0 to 4; Undefined is 3.
 */
namespace Miletia.Dao.Utils.Models
{
    public enum FileType
    {
        Rows = 0,
        Logs = 1,
        FileStream = 2,
        Undefined = 3,
        FullText = 4
    }
}
