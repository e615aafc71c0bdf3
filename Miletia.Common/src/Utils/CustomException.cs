using System;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Exception raised by the product's own checks.
    /// </summary>
    [Serializable]
    public class CustomException : Exception
    {
        public CustomException(string message) : base(message)
        {
        }

        public CustomException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
