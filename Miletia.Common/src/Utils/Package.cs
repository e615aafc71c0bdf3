using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// A zip archive. Built from files and folders, Create writes it (a relative name goes to the
    /// temp folder, ".zip" is appended when missing) and returns its path. Opened on an existing
    /// archive, it reads the deployment description (info.txt), extracts the archive, removes what
    /// it extracted and deletes the archive.
    /// </summary>
    public class Package
    {
        private const string INFO_FILE = "info.txt";

        private readonly string _path;
        private readonly List<FileInfo> _files = new List<FileInfo>();
        private readonly List<PackageDirectory> _directories = new List<PackageDirectory>();
        private readonly List<string> _extracted = new List<string>();

        public Package(string path)
        {
            _path = path;
        }

        public void Add(FileInfo file)
        {
            _files.Add(file);
        }

        public void Add(PackageDirectory directory)
        {
            _directories.Add(directory);
        }

        public string Create()
        {
            var zipPath = Path.IsPathRooted(_path) ? _path : Path.Combine(Path.GetTempPath(), _path);
            if (!zipPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                zipPath += ".zip";
            }
            using (var zip = new ZipOutputStream(File.Create(zipPath)))
            {
                AddEntries(zip, string.Empty, _files, _directories);
            }
            return zipPath;
        }

        private static void AddEntries(ZipOutputStream zip, string prefix, IEnumerable<FileInfo> files, IEnumerable<PackageDirectory> directories)
        {
            foreach (var file in files)
            {
                zip.PutNextEntry(new ZipEntry(prefix + file.Name) { DateTime = file.LastWriteTime });
                // Shared read, so log files still being written can be packed.
                using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.CopyTo(zip);
                }
                zip.CloseEntry();
            }
            foreach (var directory in directories)
            {
                var name = prefix + directory.Name + "/";
                zip.PutNextEntry(new ZipEntry(name));
                zip.CloseEntry();
                AddEntries(zip, name, directory.Files, directory.Directories);
            }
        }

        /// <summary>
        /// Text of the info.txt file at the root of the archive, or null when there is none.
        /// </summary>
        public string ExtractInfoFile()
        {
            using (var zip = new ZipFile(_path))
            {
                var entry = zip.Cast<ZipEntry>().FirstOrDefault(x => x.IsFile && string.Equals(x.Name, INFO_FILE, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(zip.GetInputStream(entry)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Extracts every entry under the directory, creating it when missing; an entry that would
        /// land outside the directory throws.
        /// </summary>
        public void ExtractPackage(string directory)
        {
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            using (var zip = new ZipFile(_path))
            {
                foreach (ZipEntry entry in zip)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.Name.Replace('\\', '/')));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"The entry {entry.Name} is outside the extraction directory");
                    }
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var input = zip.GetInputStream(entry))
                    using (var output = File.Create(target))
                    {
                        input.CopyTo(output);
                    }
                    _extracted.Add(entry.Name);
                }
            }
        }

        /// <summary>
        /// Removes from the directory the files this package extracted there, then the folders
        /// they leave empty.
        /// </summary>
        public void ClearencePackage(string directory)
        {
            foreach (var name in _extracted)
            {
                var file = Path.Combine(directory, name.Replace('\\', '/'));
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                for (var folder = Path.GetDirectoryName(name.Replace('\\', '/')); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
                {
                    var path = Path.Combine(directory, folder);
                    if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                    {
                        Directory.Delete(path);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the archive file.
        /// </summary>
        public void Delete()
        {
            File.Delete(_path);
        }
    }
}
