/*
 * A file record that also carries the command response tied to it.
 */
using System;
using Miletia.Common.Command;
using Miletia.Common.Commands;

namespace Miletia.Manager.Common.File
{
  [Serializable]
  public class Download :
    FileBase
  {
    public CommandResponse Response { get; set; }
  }
}
