/*
 * Plain record for one file-explorer entry: its name, last write time, size, and whether it is a
 * folder.
 */
using System;

namespace Miletia.Common.Models.MqttModels
{
    public class FileExplorerModel
    {
        public string Name { get; set; }
        public DateTime LastWrite { get; set; }
        public Int64 Size { get; set; }
        public Boolean IsFolder { get; set; }
    }
}
