/*
 * An ApplicationException with no message or inner exception, not marked serializable.
 */
using System;

namespace Miletia.Dao.Exceptions
{
  public class UnauthorizedGroupException : ApplicationException
  {
    public UnauthorizedGroupException()
    {      
    }
  }
}
