/*
 * A file record that adds a compressor name and a destination path.
 */
using System;

namespace Miletia.Manager.Common.File
{
  [Serializable]
  public class Resource :
    FileBase
  {
    public string Compressor { get; set; }
    public string DestinationPath { get; set; }
  }
}
