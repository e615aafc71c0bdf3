/*
 * A serializable exception that wraps an inner exception under a fixed message about a conflicting
 * update from another transaction.
 */
using System;

namespace Miletia.Dao.Exceptions
{
  [Serializable]
  public class VersionException : Exception
  {
    public VersionException(Exception ex)
      : base("Object has been updated by another transaction.", ex)
    {
    }
  }
}
