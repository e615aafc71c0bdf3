/*
 * Fixed-message exception stating that the write filter must be enabled for the current session.
 */
using System;

namespace Miletia.FbwfNet.Exceptions
{
    public class WriteFilterDisableCurrentSession : Exception
    {
        public WriteFilterDisableCurrentSession() : base("FBWF Write filter must be enable for the current session.")
        {
        }
    }
}
