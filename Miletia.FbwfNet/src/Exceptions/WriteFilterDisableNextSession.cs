/*
 * Fixed-message exception stating that the write filter must be enabled for the next session.
 */
using System;

namespace Miletia.FbwfNet.Exceptions
{
    public class WriteFilterDisableNextSession : Exception
    {
        public WriteFilterDisableNextSession() : base("FBWF Write filter must be enable for the next session.")
        {
        }
    }
}
