/*
 * A plain data holder for one database file: its names, size, free and used space, and FileType,
 * with no logic.
 */
using System;

namespace Miletia.Dao.Utils.Models
{
    public class DatabaseFile
    {
        public string Name { get; set; }

        public string FullName { get; set; }

        public long Size { get; set; }

        public long FreeSpace { get; set; }

        public long SpaceUsed { get; set; }

        public FileType Type { get; set; }
    }
}
