
/*
 * A plain data holder for one table: its name, row count, and total, used and unused space, with
 * no logic.
 */
namespace Miletia.Dao.Utils.Models
{
    public class DatabaseTable
    {
        public string Name { get; set; }

        public long RowsCount { get; set; }

        public long TotalSpace { get; set; }

        public long UsedSpace { get; set; }

        public long UnusedSpace { get; set; }
    }
}
