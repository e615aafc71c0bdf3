using System;
using Miletia.Common.Models;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Exception whose message is a localized text, given by its key or by a message number
    /// (key Model_0x followed by the number as 8 hex digits), formatted with MessageParams.
    /// </summary>
    [Serializable]
    public class LocalizedException : Exception
    {
        public LocalizedException(string key, params object[] messageParams)
            : base(Localization.Format(key, messageParams))
        {
            this.LocalizationKey = key;
            this.MessageParams = messageParams;
        }

        public LocalizedException(int messageNumber, params object[] messageParams)
            : base(Localization.Format(string.Format("Model_0x{0:x8}", messageNumber), messageParams))
        {
            this.MessageNumber = messageNumber;
            this.LocalizationKey = string.Format("Model_0x{0:x8}", messageNumber);
            this.MessageParams = messageParams;
        }

        public int MessageNumber { get; }

        public string LocalizationKey { get; }

        public System.Net.HttpStatusCode StatusCode { get; set; } = System.Net.HttpStatusCode.InternalServerError;

        public object[] MessageParams { get; }

        /// <summary>
        /// The error as a model, for adapters that answer a command with it.
        /// </summary>
        public ModelError ModelError
        {
            get
            {
                return new ModelError
                {
                    MessageNumber = this.MessageNumber,
                    Message = this.Message,
                    MessageParams = this.MessageParams == null ? null : Array.ConvertAll(this.MessageParams, x => string.Format("{0}", x))
                };
            }
        }
    }
}
