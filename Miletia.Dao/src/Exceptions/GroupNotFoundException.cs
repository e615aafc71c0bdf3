/*
 * A serializable ApplicationException that carries no message or inner exception of its own.
 */
using System;

namespace Miletia.Dao.Exceptions
{
    [Serializable]
    public class GroupNotFoundException : ApplicationException
  {

    public GroupNotFoundException()
    {
    }
  }

}
