/*
 * Base record for Download, Resource and Upload: a Guid, name, description, creation date, size,
 * type, availability, checksum and linked commands. Serializable is not inherited, so each derived
 * class declares it again.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Commands;

namespace Miletia.Manager.Common.File
{
  [Serializable]
  public class FileBase
  {
    public Guid Guid { get; set; }
    public string Filename { get; set; }
    public string Description { get; set; }
    public DateTime DateCreated { get; set; }
    public long Size { get; set; }
    public string Type { get; set; }
    public bool Available { get; set; }
    public string Checksum { get; set; }
    public List<Command> Commands { get; set; }
  }
}
