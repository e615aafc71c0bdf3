/*
 * A file record that adds nothing to FileBase.
 */
using System;

namespace Miletia.Manager.Common.File
{
  [Serializable]
  public class Upload :
    FileBase
  {
  }
}
