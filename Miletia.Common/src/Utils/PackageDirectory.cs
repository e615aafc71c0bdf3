using System.Collections.Generic;
using System.IO;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// A folder of a Package under construction, holding files and sub-folders.
    /// </summary>
    public class PackageDirectory
    {
        public PackageDirectory(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public List<FileInfo> Files { get; } = new List<FileInfo>();

        public List<PackageDirectory> Directories { get; } = new List<PackageDirectory>();

        public void AddFile(FileInfo file)
        {
            Files.Add(file);
        }

        /// <summary>
        /// Adds an empty sub-folder named after the directory and returns it.
        /// </summary>
        public PackageDirectory AddDirectory(DirectoryInfo directory)
        {
            var child = new PackageDirectory(directory.Name);
            Directories.Add(child);
            return child;
        }
    }
}
